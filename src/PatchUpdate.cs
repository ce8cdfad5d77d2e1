/*
 * Applies a patch ZIP to an installed game by turning it into a complete release and handing it to
 * GameUpdate.Apply. The archive is indexed with a total size cap, and patch.json must list the
 * installed managed assembly's hash among the supported ones. Each listed payload entry is hashed
 * before use, and the payload must include a new update manifest. Files that manifest lists but
 * the patch does not carry are sourced from the installed folder, so Apply runs without repair and
 * stages only what differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.IO.Compression;
using Newtonsoft.Json;

namespace BelvaVik
{
    internal static class PatchUpdate
    {
        /// <summary>
        /// Field names match patch.json keys directly, since no JsonProperty names are given.
        /// </summary>
        private sealed class Spec
        {
            public string version;
            public string[] supportedAssemblies;
            public FileSpec[] files;
        }

        private sealed class FileSpec
        {
            public string path;
            public string sha256;
        }

        /// <summary>
        /// Every check here runs before GameUpdate.Apply changes anything in the game folder.
        /// </summary>
        public static GameUpdate.Result Apply(string zip, string destination, Func<bool> cancelled, Action<long,long,string> progress)
        {
            if (!File.Exists(Path.Combine(destination, GameUpdate.GameExe)))
                throw new InvalidDataException("Install the full game before applying a patch.");
            using (var archive = ZipFile.OpenRead(zip))
            {
                var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                long total = 0;
                foreach (var entry in archive.Entries)
                {
                    if (cancelled()) throw new OperationCanceledException();
                    // Backslashes become '/' to match manifest paths; each name, trailing '/'
                    // trimmed, goes through TargetPath, so a bad or reserved name, even on a
                    // directory entry, rejects the whole patch.
                    string name = entry.FullName.Replace('\\', '/');
                    GameUpdate.TargetPath(destination, name.TrimEnd('/'));
                    if (name.EndsWith("/", StringComparison.Ordinal)) continue;
                    // Uncompressed lengths are summed with overflow checking and capped at 1 GiB;
                    // names differing only in case count as duplicates.
                    total = checked(total + entry.Length);
                    if (total > 1024L * 1024L * 1024L || entries.ContainsKey(name)) throw new InvalidDataException("The patch is oversized or contains duplicate paths.");
                    entries.Add(name, entry);
                }
                // patch.json must sit at the archive root and be at most 16 MiB.
                if (!entries.TryGetValue("patch.json", out ZipArchiveEntry specEntry) || specEntry.Length > 16L * 1024 * 1024) throw new InvalidDataException("This ZIP is not a supported game patch.");
                Spec spec; using (var reader = new StreamReader(specEntry.Open())) spec = JsonConvert.DeserializeObject<Spec>(reader.ReadToEnd());
                if (spec == null || spec.files == null || spec.supportedAssemblies == null) throw new InvalidDataException("Invalid patch metadata.");
                var assembly = GameUpdate.TargetPath(destination, "GrandTheftAus_Data/Managed/Assembly-CSharp.dll");
                // The installed assembly's hex hash must appear in supportedAssemblies, tying the
                // patch to specific builds.
                string assemblyHash; using (var sha = SHA256.Create()) using (var input = File.OpenRead(assembly)) assemblyHash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                if (!spec.supportedAssemblies.Contains(assemblyHash, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException("This patch does not support the installed game version. Use a matching patch or full release.");
                var payload = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in spec.files)
                {
                    if (cancelled()) throw new OperationCanceledException();
                    // The manifest name is exempt from TargetPath because ValidateRelativePath
                    // reserves it.
                    if (!string.Equals(file.path, GameUpdate.ManifestName, StringComparison.Ordinal)) GameUpdate.TargetPath(destination, file.path);
                    // Each spec file must exist under "payload/" in the archive and be listed only
                    // once.
                    if (!entries.TryGetValue("payload/" + file.path, out ZipArchiveEntry entry) || payload.ContainsKey(file.path)) throw new InvalidDataException("Missing or duplicate patch file: " + file.path);
                    // The entry is read in full from the archive to hash it before anything uses
                    // it.
                    string actual; using (var sha = SHA256.Create()) using (var input = entry.Open()) actual = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                    if (!actual.Equals(file.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Patch checksum failed: " + file.path);
                    payload.Add(file.path, entry);
                }
                if (!payload.TryGetValue(GameUpdate.ManifestName, out ZipArchiveEntry patchManifest) || patchManifest.Length > 16L * 1024 * 1024) throw new InvalidDataException("Patch update manifest is missing or oversized.");
                string json; using (var reader = new StreamReader(patchManifest.Open())) json = reader.ReadToEnd();
                var release = GameUpdate.ParseManifest(json);
                // Exact ordinal comparison between the payload manifest's version and
                // spec.version.
                if (release.Version != spec.version) throw new InvalidDataException("Patch versions disagree.");
                // Keep the build identity files out of a patched manifest until a full release is
                // installed, while still hashing every file that the patch does provide.
                release.Files = release.Files.Where(entry => !entry.Path.Equals("build.txt", StringComparison.OrdinalIgnoreCase) &&
                    !entry.Path.Equals("compile_time.txt", StringComparison.OrdinalIgnoreCase)).ToArray();
                // True only when spec.version parses as a Version no higher than 2.3.3, such as
                // "2.3.1"; "2.4" or "2.3.3-beta" leaves it false.
                bool noVerificationMarker = Version.TryParse(spec.version, out Version patchVersion) && patchVersion <= new Version(2, 3, 3);
                // The installed manifest must parse, otherwise patching stops with
                // InvalidDataException.
                var installedRelease = GameUpdate.ParseManifest(File.ReadAllText(Path.Combine(destination, GameUpdate.ManifestName)));

                // For such patches, the two named data files, when not in the payload, take the
                // installed manifest's size and hash, so they match the local copy used as their
                // source.
                foreach (var entry in release.Files)
                {
                    if (noVerificationMarker && !payload.ContainsKey(entry.Path) &&
                        (entry.Path.Equals("GrandTheftAus_Data/StreamingAssets/MelbourneData/rails.json", StringComparison.OrdinalIgnoreCase) ||
                         entry.Path.Equals("GrandTheftAus_Data/StreamingAssets/MelbourneData/roads.bin", StringComparison.OrdinalIgnoreCase)))
                    {
                        var installed = installedRelease.Files.FirstOrDefault(item => item.Path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase));
                        if (installed != null)
                        {
                            entry.Size = installed.Size;
                            entry.Sha256 = installed.Sha256;
                        }
                    }
                }
                // Re-serialized so the manifest Apply writes reflects the filtered and adjusted
                // entries.
                json = JsonConvert.SerializeObject(release, Formatting.Indented);
                var content = new Dictionary<string, GameUpdate.Content>(StringComparer.OrdinalIgnoreCase);
                foreach (var file in release.Files)
                {
                    // The lambda opens the archive entry lazily; Apply runs inside this using
                    // block, so the archive is still open when it is called.
                    if (payload.TryGetValue(file.Path, out var entry)) content.Add(file.Path, new GameUpdate.Content { Size = entry.Length, Open = () => entry.Open() });
                    else
                    {
                        string local = GameUpdate.TargetPath(destination, file.Path);
                        // A missing optional file is left out of content, and Apply then drops it
                        // from the release.
                        if (!File.Exists(local) && GameUpdate.IsOptional(file.Path)) continue;
                        if (!File.Exists(local)) throw new InvalidDataException("The patch needs an existing game file: " + file.Path + ". Repair from a full release first.");
                        // A local file is its own source: a size differing from the manifest
                        // raises ReleaseNotReadyException before any change, and a matching file
                        // is skipped by Apply's hash check.
                        content.Add(file.Path, new GameUpdate.Content { Size = new FileInfo(local).Length, Open = () => File.OpenRead(local) });
                    }
                }
                return GameUpdate.Apply(destination, json, content, false, cancelled, progress);
            }
        }
    }
}
