/*
 * Downloads the JSON release index from a fixed raw GitHub address with a size cap and
 * cancellation, and deserializes it into the index, asset and patch classes. ValidateAsset checks
 * each asset's name, size and hash format, and checks that its URL lies under the release-download
 * path for the given tag on github.com. OpenAsset then opens that URL, follows redirects, and
 * accepts only an HTTPS final address on GitHub hosts with the expected length.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace BelvaVik {
/// <summary>
/// Public fields let Json.NET bind the index's JSON properties by name.
/// </summary>
internal sealed class GithubGameReleaseIndex {
    public string version;
    public string releaseTag;
    public GithubGameReleaseAsset[] files;
    public GithubGameReleasePatch[] patches;
}

internal sealed class GithubGameReleaseAsset {
    public string name;
    public string url;
    public long size;
    public string sha256;
}

internal sealed class GithubGameReleasePatch {
    public string file;
    public string version;
    public string url;
    public long size;
    public string sha256;
    public string[] supportedAssemblies;
}

internal static class GithubGameReleaseFeed {
    internal const string Url = "https://raw.githubusercontent.com/sample-studio/grandtheftaus-site/main/downloads/game-release.json";
    /// <summary>
    /// The index may be at most 1 MiB.
    /// </summary>
    private const long MaxIndexBytes = 1024 * 1024;
    /// <summary>
    /// Assets may be up to int.MaxValue bytes, about 2 GiB.
    /// </summary>
    private const long MaxAssetBytes = int.MaxValue;

    /// <summary>
    /// Cancellation is polled before the request and after each chunk. Redirects are disabled and
    /// the responding host is checked.
    /// </summary>
    internal static GithubGameReleaseIndex Read(Func<bool> cancelled) {
        if (cancelled()) throw new OperationCanceledException();
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(Url, UriKind.Absolute));
        request.AllowAutoRedirect = false;
        request.Timeout = 30000;
        request.ReadWriteTimeout = 30000;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            // ContentLength is −1 when the header is missing, which passes this check, so the read
            // loop below also enforces the cap.
            if (response.StatusCode != HttpStatusCode.OK ||
                !response.ResponseUri.Host.Equals("raw.githubusercontent.com", StringComparison.OrdinalIgnoreCase) ||
                response.ContentLength > MaxIndexBytes)
                throw new InvalidDataException("The GitHub game release index is unavailable or too large.");
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream buffer = new MemoryStream()) {
                if (stream == null) throw new IOException("The GitHub release index returned no data.");
                byte[] data = new byte[64 * 1024];
                int count;
                while ((count = stream.Read(data, 0, data.Length)) > 0) {
                    if (cancelled()) throw new OperationCanceledException();
                    if (buffer.Length + count > MaxIndexBytes)
                        throw new InvalidDataException("The GitHub game release index is too large.");
                    buffer.Write(data, 0, count);
                }
                buffer.Position = 0;
                // The strict UTF-8 decoder throws on invalid bytes, and BOM detection may switch
                // to the encoding the BOM names.
                using (StreamReader reader = new StreamReader(buffer, new UTF8Encoding(false, true), true)) {
                    return JsonConvert.DeserializeObject<GithubGameReleaseIndex>(reader.ReadToEnd());
                }
            }
        }
    }

    /// <summary>
    /// The name must be a single plain file name, and the size must be between 1 and MaxAssetBytes.
    /// The URL's last path segment, after unescaping, must equal the name. For example, a name with
    /// a space matches a segment written as %20. A null releaseTag makes Uri.EscapeDataString
    /// throw.
    /// </summary>
    internal static Uri ValidateAsset(GithubGameReleaseAsset asset, string releaseTag) {
        if (asset == null ||
            string.IsNullOrWhiteSpace(asset.name) ||
            asset.name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            asset.name.Contains("/") ||
            asset.name.Contains("\\") ||
            asset.name == "." ||
            asset.name == ".." ||
            asset.size < 1 ||
            asset.size > MaxAssetBytes ||
            !IsSha256(asset.sha256))
            throw new InvalidDataException("The GitHub release contains an invalid game ZIP entry.");
        Uri uri;
        if (!Uri.TryCreate(asset.url, UriKind.Absolute, out uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase) ||
            uri.Query.Length != 0 ||
            uri.Fragment.Length != 0 ||
            uri.UserInfo.Length != 0 ||
            !uri.AbsolutePath.StartsWith("/sample-studio/grandtheftaus-site/releases/download/" + Uri.EscapeDataString(releaseTag) + "/", StringComparison.Ordinal) ||
            !Uri.UnescapeDataString(uri.AbsolutePath.Substring(uri.AbsolutePath.LastIndexOf('/') + 1)).Equals(asset.name, StringComparison.Ordinal))
            throw new InvalidDataException("A GitHub game ZIP URL is not allowed.");
        return uri;
    }

    /// <summary>
    /// Redirects are followed here, and the final address is checked afterwards: HTTPS, github.com
    /// or a githubusercontent.com subdomain, and a length equal to expectedSize when the server
    /// reports one. The caller owns and must dispose the returned stream; on each rejection the
    /// response is disposed first.
    /// </summary>
    internal static Stream OpenAsset(Uri uri, long expectedSize) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.AllowAutoRedirect = true;
        request.Timeout = 60000;
        request.ReadWriteTimeout = 60000;
        HttpWebResponse response = (HttpWebResponse)request.GetResponse();
        string host = response.ResponseUri.Host;
        if (response.StatusCode != HttpStatusCode.OK ||
            response.ResponseUri.Scheme != Uri.UriSchemeHttps ||
            (!host.Equals("github.com", StringComparison.OrdinalIgnoreCase) &&
             !host.EndsWith(".githubusercontent.com", StringComparison.OrdinalIgnoreCase)) ||
            (response.ContentLength >= 0 && response.ContentLength != expectedSize)) {
            response.Dispose();
            throw new InvalidDataException("A GitHub game ZIP download was incomplete or redirected to an untrusted host.");
        }
        Stream stream = response.GetResponseStream();
        if (stream != null) return stream;
        response.Dispose();
        throw new IOException("A GitHub game ZIP returned no data stream.");
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case; null or any other length returns false.
    /// </summary>
    private static bool IsSha256(string value) {
        if (value == null || value.Length != 64) return false;
        foreach (char character in value) if (!Uri.IsHexDigit(character)) return false;
        return true;
    }
}
}
