/*
 * Tests the rules below the window: manifest parsing, GameUpdate.Apply with in-memory sources,
 * PatchUpdate.Apply on hand-built patch ZIPs, GameInstallPolicy.Plan, and asset checks for the
 * GitHub release feed. The helpers turn path=text pairs into manifest JSON, where each entry's
 * size is the UTF-8 byte count and its sha256 the uppercase hex SHA-256 of the text, so a changed
 * text no longer matches. Installed lays down a 1.0.0 game through Apply itself, which gives later
 * steps a real installed state with a written manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace BelvaVik.Tests {
/// <summary>The rules that installing and updating rest on: manifests, GameUpdate.Apply, patches, the plan and asset checks.</summary>
public class UpdateRulesTests {
    private const string Assembly = "GrandTheftAus_Data/Managed/Assembly-CSharp.dll";
    /// <summary>
    /// The ApplyDropsOnly test shows that a source without this file still installs, and the file
    /// is then left out of the written manifest.
    /// </summary>
    private const string Optional = "models/Llama-3.2-3B-Instruct-Q4_K_M.gguf";

    private static string Hash(string text) {
        // BitConverter yields pairs such as "AB-CD", so removing the dashes leaves 64 uppercase
        // hex characters.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    private static object Entry(string path, string text) {
        // The anonymous object serialises to the path, size and sha256 fields that a manifest
        // entry carries.
        return new { path, size = Encoding.UTF8.GetByteCount(text), sha256 = Hash(text) };
    }

    private static string Manifest(string version, IEnumerable<object> entries, string id = GameUpdate.GameId) {
        return JsonConvert.SerializeObject(new { gameId = id, version, files = entries });
    }

    private static string Manifest(string version, IDictionary<string, string> files) {
        return Manifest(version, files.Select(file => Entry(file.Key, file.Value)));
    }

    /// <summary>The two files every release needs, plus path=text pairs.</summary>
    private static Dictionary<string, string> Game(params string[] files) {
        // The exe and UnityPlayer.dll are always present, and later pairs add or override by path,
        // so Game("a.txt=two") has three entries.
        Dictionary<string, string> game = new Dictionary<string, string> { { GameUpdate.GameExe, "exe" }, { "UnityPlayer.dll", "player" } };
        foreach (string file in files) game[file.Split('=')[0]] = file.Split('=')[1];
        return game;
    }

    private static GameUpdate.Result Apply(string folder, string json, IDictionary<string, string> files, Func<bool> cancelled = null) {
        // Each Content opens a fresh MemoryStream on every call, so the same file can be read more
        // than once.
        Dictionary<string, GameUpdate.Content> source = files.ToDictionary(file => file.Key, file => new GameUpdate.Content {
            Size = Encoding.UTF8.GetByteCount(file.Value),
            Open = () => new MemoryStream(Encoding.UTF8.GetBytes(file.Value))
        });
        // When no cancelled callback is given, the run is never cancelled, and the last delegate
        // does nothing.
        return GameUpdate.Apply(folder, json, source, false, cancelled ?? (() => false), delegate { });
    }

    private static string Installed(params string[] files) {
        string folder = Folders.New("game");
        Apply(folder, Manifest("1.0.0", Game(files)), Game(files));
        return folder;
    }

    [Fact]
    public void ParseManifestRefusesEveryFaultyPart() {
        object exe = Entry(GameUpdate.GameExe, "exe"), player = Entry("UnityPlayer.dll", "player");
        // Each manifest breaks one rule, in this order: another game id, an unreadable version, no
        // files, a missing size, a malformed hash, a doubled slash, a parent path, the device name
        // nul, the manifest listing itself, two paths differing only in case, no UnityPlayer.dll,
        // and JSON null.
        string[] faulty = {
            Manifest("1.0.0", new[] { exe, player }, "another-game"),
            Manifest("-1.0", new[] { exe, player }),
            Manifest("1.0.0", new object[0]),
            Manifest("1.0.0", new[] { exe, player, new { path = "a.txt", sha256 = Hash("") } }),
            Manifest("1.0.0", new[] { exe, player, new { path = "a.txt", size = 0, sha256 = "xyz" } }),
            Manifest("1.0.0", new[] { exe, player, Entry("data//a.txt", "") }),
            Manifest("1.0.0", new[] { exe, player, Entry("../a.txt", "") }),
            Manifest("1.0.0", new[] { exe, player, Entry("nul.txt", "") }),
            Manifest("1.0.0", new[] { exe, player, Entry(GameUpdate.ManifestName, "") }),
            Manifest("1.0.0", new[] { exe, player, Entry("a.txt", ""), Entry("A.TXT", "") }),
            Manifest("1.0.0", new[] { exe }),
            "null"
        };
        foreach (string json in faulty) Assert.Throws<InvalidDataException>(() => GameUpdate.ParseManifest(json));
        // The exe and UnityPlayer.dll alone make the smallest manifest that parses.
        Assert.Equal("1.0.0", GameUpdate.ParseManifest(Manifest("1.0.0", new[] { exe, player })).Version);
    }

    [Fact]
    public void ApplyChangesNothingWhenAFileFailsOrTheRunIsCancelledLate() {
        string folder = Installed("a.txt=one", "gone.txt=old");
        Dictionary<string, string> before = Folders.Snapshot(folder);
        Dictionary<string, string> next = Game("a.txt=two");

        Dictionary<string, string> tampered = Game("a.txt=TWO");
        // TWO does not match the hash of "two", so the run fails and the snapshot shows no file
        // changed.
        Assert.Throws<InvalidDataException>(() => Apply(folder, Manifest("2.0.0", next), tampered));
        Assert.Equal(before, Folders.Snapshot(folder));

        // Cancelled only once a.txt is committed, so the rollback has real changes to undo.
        string changed = Path.Combine(folder, "a.txt");
        Assert.Throws<OperationCanceledException>(() => Apply(folder, Manifest("2.0.0", next), next, () => File.ReadAllText(changed) == "two"));
        Assert.Equal(before, Folders.Snapshot(folder));
        // The installed game has only top-level files, so any directory here would be a leftover
        // staging or backup folder.
        Assert.Empty(Directory.GetDirectories(folder));
    }

    [Fact]
    public void ApplyRemovesDroppedFilesButNotModsEditsOrChangedOnes() {
        string folder = Installed("gone.txt=old", "edited.txt=old",
            "GrandTheftAus_Data/StreamingAssets/Mods/cars/mod.cfg=mod", "GrandTheftAus_Data/StreamingAssets/edits/city.txt=edit");
        File.WriteAllText(Path.Combine(folder, "edited.txt"), "changed by the player");
        // Of gone.txt, edited.txt, the mod and city.txt, all missing from the new release, only
        // gone.txt is removed, giving RemovedFiles 1. edited.txt was changed after install, and
        // the two StreamingAssets files are kept.
        GameUpdate.Result result = Apply(folder, Manifest("2.0.0", Game()), Game());
        Assert.Equal(1, result.RemovedFiles);
        Assert.False(File.Exists(Path.Combine(folder, "gone.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "edited.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "GrandTheftAus_Data/StreamingAssets/Mods/cars/mod.cfg")));
        Assert.True(File.Exists(Path.Combine(folder, "GrandTheftAus_Data/StreamingAssets/edits/city.txt")));
    }

    [Fact]
    public void ApplyDropsOnlyTheOptionalFileWhenTheSourceLacksIt() {
        string folder = Folders.New("game");
        // A non-optional file missing from the source stops the run before anything is written to
        // the folder.
        Assert.Throws<GameUpdate.ReleaseNotReadyException>(() => Apply(folder, Manifest("1.0.0", Game("a.txt=a")), Game()));
        Assert.Empty(Directory.GetFileSystemEntries(folder));

        // The optional file is missing from the source, so the written manifest lists only the exe
        // and UnityPlayer.dll.
        Apply(folder, Manifest("1.0.0", Game(Optional + "=weights")), Game());
        GameUpdate.Release release = GameUpdate.ParseManifest(File.ReadAllText(Path.Combine(folder, GameUpdate.ManifestName)));
        Assert.Equal(new[] { GameUpdate.GameExe, "UnityPlayer.dll" }, release.Files.Select(file => file.Path));
    }

    /// <summary>
    /// The ZIP holds patch.json and payload copies. patch.json gives the version, the one supported
    /// assembly hash and a hash per file. The payload holds the assembly and a manifest at
    /// manifestVersion. The payload assembly holds payloadText but its declared hash is of
    /// declaredText, so unequal texts make a checksum failure.
    /// </summary>
    private static string Patch(string version, string supported, string manifestVersion, string payloadText, string declaredText) {
        string zip = Path.Combine(Folders.New("patch"), "patch.zip");
        Dictionary<string, string> next = Game(Assembly + "=assembly 2");
        using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create)) {
            Action<string, string> add = (name, text) => { using (StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text); };
            string manifest = Manifest(manifestVersion, next);
            add("patch.json", JsonConvert.SerializeObject(new {
                version,
                supportedAssemblies = new[] { supported },
                files = new[] { new { path = Assembly, sha256 = Hash(declaredText) }, new { path = GameUpdate.ManifestName, sha256 = Hash(manifest) } }
            }));
            add("payload/" + Assembly, payloadText);
            add("payload/" + GameUpdate.ManifestName, manifest);
        }
        return zip;
    }

    [Fact]
    public void PatchIsRefusedForAnotherBuildABadChecksumOrVersionsThatDisagree() {
        string folder = Installed(Assembly + "=assembly 1");
        Dictionary<string, string> before = Folders.Snapshot(folder);
        // A patch must list the hash of the installed assembly among its supported assemblies.
        string build = Hash("assembly 1");
        Func<string, string> refusal = zip => Assert.Throws<InvalidDataException>(() => PatchUpdate.Apply(zip, folder, () => false, delegate { })).Message;
        // Each refusal changes one input: an unsupported build, a payload that differs from its
        // checksum, and a manifest version that differs from the patch version.
        Assert.StartsWith("This patch does not support the installed game version.", refusal(Patch("1.1.0", Hash("assembly 0"), "1.1.0", "assembly 2", "assembly 2")));
        Assert.StartsWith("Patch checksum failed", refusal(Patch("1.1.0", build, "1.1.0", "assembly X", "assembly 2")));
        Assert.Equal("Patch versions disagree.", refusal(Patch("1.1.0", build, "1.2.0", "assembly 2", "assembly 2")));
        // None of the three refusals touched the installed files.
        Assert.Equal(before, Folders.Snapshot(folder));
        // With every input consistent, the patch applies and reports 1.1.0.
        Assert.Equal("1.1.0", PatchUpdate.Apply(Patch("1.1.0", build, "1.1.0", "assembly 2", "assembly 2"), folder, () => false, delegate { }).Version);
    }

    [Theory]
    [InlineData(false, null, "1.0", "BaseInstall")]
    [InlineData(true, "1.2", "1.2", "UpToDate")]
    [InlineData(true, "1.2", "1.10", "PatchUpdate")]
    public void PlanPicksTheAction(bool existing, string installed, string offered, string action) {
        Assert.Equal(action, GameInstallPolicy.Plan(existing, installed, offered).ToString());
    }

    [Theory]
    [InlineData(false, null, "latest")]
    [InlineData(true, null, "1.0")]
    [InlineData(true, "2.0", "1.9")]
    public void PlanRefusesUnreadableOrNewerVersions(bool existing, string installed, string offered) {
        Assert.Throws<InvalidDataException>(() => GameInstallPolicy.Plan(existing, installed, offered));
    }

    [Fact]
    public void ValidateAssetAcceptsOnlyThisReleasesDownloads() {
        const string release = "https://github.com/sample-studio/grandtheftaus-site/releases/download/v1.0/";
        Func<string, string, long, string, GithubGameReleaseAsset> asset = (name, url, size, sha) => new GithubGameReleaseAsset { name = name, url = url, size = size, sha256 = sha };
        string hash = Hash("zip");
        // A plain name under this tag's download path is accepted, and the hash may be lowercase.
        Assert.Equal(new Uri(release + "game.zip"), GithubGameReleaseFeed.ValidateAsset(asset("game.zip", release + "game.zip", 5, hash.ToLowerInvariant()), "v1.0"));
        // Each entry breaks one rule, in this order: null, a name with a folder, "..", size 0, a
        // size of 2147483648, a 63-character hash, plain http, another host, another tag, a URL
        // file that differs from the name, and a query string.
        GithubGameReleaseAsset[] refused = {
            null,
            asset("dir/game.zip", release + "dir/game.zip", 5, hash),
            asset("..", release + "..", 5, hash),
            asset("game.zip", release + "game.zip", 0, hash),
            asset("game.zip", release + "game.zip", 2147483648L, hash),
            asset("game.zip", release + "game.zip", 5, hash.Substring(1)),
            asset("game.zip", "http://github.com/sample-studio/grandtheftaus-site/releases/download/v1.0/game.zip", 5, hash),
            asset("game.zip", "https://example.com/sample-studio/grandtheftaus-site/releases/download/v1.0/game.zip", 5, hash),
            asset("game.zip", "https://github.com/sample-studio/grandtheftaus-site/releases/download/v0.9/game.zip", 5, hash),
            asset("game.zip", release + "other.zip", 5, hash),
            asset("game.zip", release + "game.zip?x=1", 5, hash)
        };
        foreach (GithubGameReleaseAsset bad in refused) Assert.Throws<InvalidDataException>(() => GithubGameReleaseFeed.ValidateAsset(bad, "v1.0"));
    }
}
}
