// Stand-in for the MegaApiClient library, which the package registry here does not serve. It holds
// only the members the launcher calls, and serves a shared folder from a local folder instead of
// MEGA: the environment variable MEGA_SHARED_FOLDER names the folder that every folder link opens.
using System;
using System.Collections.Generic;
using System.IO;

namespace CG.Web.MegaApiClient {
public enum NodeType {
    File,
    Directory,
    Root
}

public interface INode {
    string Id { get; }
    string ParentId { get; }
    string Name { get; }
    NodeType Type { get; }
    long Size { get; }
}

public class MegaApiClient {
    private sealed class Node : INode {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public NodeType Type { get; set; }
        public long Size { get; set; }
        public string FullPath;
    }

    public void LoginAnonymous() { }

    public void Logout() { }

    /// <summary>
    /// The root node comes first with no parent and the id "/"; each folder and file below it gets
    /// "/" and its path relative to the root as its id.
    /// </summary>
    public IEnumerable<INode> GetNodesFromLink(Uri uri) {
        string root = Environment.GetEnvironmentVariable("MEGA_SHARED_FOLDER");
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) throw new IOException("The shared folder for " + uri + " cannot be found.");
        root = Path.GetFullPath(root);
        List<INode> nodes = new List<INode> { new Node { Id = "/", Name = Path.GetFileName(root), Type = NodeType.Root, FullPath = root } };
        foreach (string path in Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories)) {
            bool isFolder = Directory.Exists(path);
            nodes.Add(new Node {
                Id = "/" + path.Substring(root.Length + 1),
                ParentId = "/" + Path.GetDirectoryName(path).Substring(root.Length).TrimStart(Path.DirectorySeparatorChar),
                Name = Path.GetFileName(path),
                Type = isFolder ? NodeType.Directory : NodeType.File,
                Size = isFolder ? 0 : new FileInfo(path).Length,
                FullPath = path
            });
        }
        return nodes;
    }

    public Stream Download(INode node) {
        return File.OpenRead(((Node)node).FullPath);
    }
}
}
