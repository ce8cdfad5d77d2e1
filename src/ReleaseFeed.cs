/*
 * Fetches text from a fixed HTTPS update host. FileUrl checks a feed URL and builds file URLs
 * relative to it. ReadManifest and ReadSmallJson buffer a whole response up to a size cap, check
 * cancellation and decode it as strict UTF-8. Open makes the non-redirecting request that both
 * reads use, and checks the status and length.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace BelvaVik {
internal static class ReleaseFeed {
    internal const string Url = "https://updates.release-bucket.example/update-manifest.json";
    /// <summary>
    /// The manifest may be at most 16 MiB.
    /// </summary>
    private const int MaxManifestSize = 16 * 1024 * 1024;

    /// <summary>
    /// Each segment is escaped, so characters such as ? or # stay in the path. Empty segments, .
    /// and .. and backslashes are rejected. Example: a feed ending in /a/update-manifest.json with
    /// path data/my file.bin resolves to /a/data/my%20file.bin on the same host.
    /// </summary>
    internal static Uri FileUrl(Uri feed, string path) {
        if (feed.Scheme != Uri.UriSchemeHttps ||
            feed.UserInfo.Length != 0 ||
            feed.Query.Length != 0 ||
            feed.Fragment.Length != 0 ||
            !feed.AbsolutePath.EndsWith("/update-manifest.json", StringComparison.Ordinal)) {
            throw new InvalidDataException("The official HTTPS feed must point to update-manifest.json.");
        }
        string[] parts = path.Split('/');
        if (parts.Any(delegate(string part) { return part.Length == 0 || part == "." || part == ".." || part.Contains("\\"); })) {
            throw new InvalidDataException("Invalid release file URL.");
        }
        return new Uri(feed, "./" + string.Join("/", parts.Select(Uri.EscapeDataString)));
    }

    internal static string ReadManifest(Uri url, Func<bool> cancelled) {
        // Called only for its checks, and the result is discarded: the feed must be an HTTPS
        // update-manifest.json address before any request is sent.
        FileUrl(url, "version.txt");
        if (cancelled()) throw new OperationCanceledException();
        using (Stream response = Open(url, null))
        using (MemoryStream buffer = new MemoryStream())
        {
            byte[] data = new byte[64 * 1024];
            int count;
            while ((count = response.Read(data, 0, data.Length)) != 0)
            {
                if (cancelled()) throw new OperationCanceledException();
                if (buffer.Length + count > MaxManifestSize)
                    throw new InvalidDataException("The official release manifest is too large.");
                buffer.Write(data, 0, count);
            }
            buffer.Position = 0;
            // Invalid UTF-8 throws instead of being replaced.
            using (StreamReader reader = new StreamReader(buffer, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Only the scheme and host are checked here, not the path, and the caller sets the cap. Open
    /// still rejects a Content-Length above MaxManifestSize, so the smaller of the two limits
    /// applies when a length is sent.
    /// </summary>
    internal static string ReadSmallJson(Uri url, Func<bool> cancelled, long maximumBytes) {
        if (url.Scheme != Uri.UriSchemeHttps || !url.Host.Equals("updates.release-bucket.example", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The official update feed must use the configured Linode bucket over HTTPS.");
        if (cancelled()) throw new OperationCanceledException();
        using (Stream response = Open(url, null))
        using (MemoryStream buffer = new MemoryStream())
        {
            byte[] data = new byte[64 * 1024];
            int count;
            while ((count = response.Read(data, 0, data.Length)) != 0)
            {
                if (cancelled()) throw new OperationCanceledException();
                if (buffer.Length + count > maximumBytes) throw new InvalidDataException("The official update index is too large.");
                buffer.Write(data, 0, count);
            }
            buffer.Position = 0;
            using (StreamReader reader = new StreamReader(buffer, new UTF8Encoding(false, true), true)) return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// With expectedSize null, a Content-Length is accepted only up to MaxManifestSize. With a
    /// value, the length must match whenever the server reports one. Redirects are off, so a
    /// redirect response fails the status check. The caller must dispose the returned stream.
    /// </summary>
    internal static Stream Open(Uri url, long? expectedSize) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        if (response.StatusCode != HttpStatusCode.OK ||
            (expectedSize.HasValue && response.ContentLength >= 0 && response.ContentLength != expectedSize.Value) ||
            (!expectedSize.HasValue && response.ContentLength > MaxManifestSize)) {
            response.Dispose();
            throw new InvalidDataException("The official release file is incomplete or redirected: " + url.AbsolutePath);
        }
        Stream stream = response.GetResponseStream();
        if (stream == null) {
            response.Dispose();
            throw new IOException("The official download returned no data stream.");
        }
        return stream;
    }
}
}
