/*
 * Installs a release into a game folder from a JSON manifest of relative paths, sizes and SHA-256
 * hashes, with the bytes supplied by a caller-provided map of openable content. ParseManifest
 * validates the manifest. Apply copies each file that is missing, differs or is being repaired
 * into a private stage directory under the target, and checks its size and hash there before the
 * game folder is touched. Only after every file is staged does Apply move obsolete files aside,
 * swap staged files into place and write the new manifest last. It records each step so a failure
 * can be undone in reverse order, while a lock file held with no sharing keeps a second Apply out
 * of the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace BelvaVik
{
    internal sealed class GameUpdate
    {
        /// <summary>
        /// Deserialized manifest; Apply may replace Files when it drops an optional entry, and then
        /// serializes this object back to JSON.
        /// </summary>
        internal sealed class Release
        {
            [JsonProperty("gameId")] public string Id { get; set; }
            [JsonProperty("version")] public string Version { get; set; }
            [JsonProperty("files")] public Entry[] Files { get; set; }
        }

        internal sealed class Entry
        {
            [JsonProperty("path")] public string Path { get; set; }
            /// <summary>
            /// Defaults to -1 so an entry whose JSON omits size fails the non-negative check in
            /// ParseManifest.
            /// </summary>
            [JsonProperty("size")] public long Size { get; set; } = -1L;
            [JsonProperty("sha256")] public string Sha256 { get; set; }
        }

        /// <summary>
        /// Source for one file: Size must equal the manifest size before Apply starts, and Open is
        /// called once per staged file, with Apply disposing the stream.
        /// </summary>
        internal sealed class Content
        {
            public long Size;
            public Func<Stream> Open;
        }

        internal sealed class Result
        {
            public int ChangedFiles;
            public int RemovedFiles;
            public string Version;
        }

        /// <summary>
        /// Thrown before any folder change when the source lacks a file or reports a different
        /// size, as a distinct IOException subtype from data errors.
        /// </summary>
        internal sealed class ReleaseNotReadyException : IOException
        {
            public ReleaseNotReadyException(string message) : base(message) { }
        }

        public const string ManifestName = "update-manifest.json";
        public const string GameId = "grand-theft-aus-2";
        public const string GameExe = "GrandTheftAus.exe";

        private const string LockName = ".gartato-update.lock";
        private const string StagePrefix = ".gartato-stage-";
        /// <summary>
        /// Exactly 64 hex digits, the text form of a SHA-256 digest; case is ignored when digests
        /// are compared.
        /// </summary>
        private static readonly Regex HashPattern = new Regex(@"\A[0-9a-fA-F]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// A letter or digit followed by up to 63 letters, digits, dots, hyphens or plus signs, so
        /// at most 64 characters.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(@"\A[0-9a-zA-Z][0-9a-zA-Z.\-+]{0,63}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// Undo record: Output is the changed game path, Backup holds its previous content inside
        /// the stage, and HadOriginal false means rollback only deletes Output.
        /// </summary>
        private sealed class Change
        {
            public string Output;
            public string Backup;
            public bool HadOriginal;
        }

        /// <summary>
        /// Throws InvalidDataException instead of returning null when the id, version, file list,
        /// any size, hash or path is unusable. Paths are compared case-insensitively, so "a.dll"
        /// and "A.DLL" count as duplicates, and the exe and player DLL must both be listed.
        /// </summary>
        public static Release ParseManifest(string json)
        {
            var release = JsonConvert.DeserializeObject<Release>(json);
            if (release == null || release.Id != GameId || !VersionPattern.IsMatch(release.Version ?? "") ||
                release.Files == null || release.Files.Length == 0)
            {
                throw new InvalidDataException("The update manifest does not describe a Grand Theft Aus 2 release.");
            }

            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in release.Files)
            {
                if (file == null || file.Size < 0 || !HashPattern.IsMatch(file.Sha256 ?? ""))
                    throw new InvalidDataException("The update manifest contains an invalid size or SHA-256.");

                ValidateRelativePath(file.Path);
                if (!paths.Add(file.Path))
                    throw new InvalidDataException("Duplicate file in update manifest: " + file.Path);
            }

            if (!paths.Contains(GameExe) || !paths.Contains("UnityPlayer.dll"))
                throw new InvalidDataException("The update manifest is missing required Windows player files.");

            return release;
        }

        /// <summary>
        /// Yields null both when the manifest is absent and when it fails any ParseManifest check.
        /// </summary>
        public static string ReadInstalledVersion(string target)
        {
            try
            {
                string manifest = Path.Combine(target, ManifestName);
                return File.Exists(manifest) ? ParseManifest(File.ReadAllText(manifest)).Version : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// repair true restages every file even if the installed copy matches; cancelled is polled
        /// between files and between 1 MiB blocks, and progress gets bytes done, total bytes and
        /// the current path.
        /// </summary>
        public static Result Apply(string destination, string json, IDictionary<string, Content> source,
            bool repair, Func<bool> cancelled, Action<long, long, string> progress)
        {
            var release = ParseManifest(json);
            // An optional file the caller did not supply is removed from the release and the JSON
            // rewritten, so the manifest written at the end does not list it.
            if (release.Files.Any(file => IsOptional(file.Path) && !source.ContainsKey(file.Path)))
            {
                release.Files = release.Files
                    .Where(file => !IsOptional(file.Path) || source.ContainsKey(file.Path))
                    .ToArray();
                json = JsonConvert.SerializeObject(release, Formatting.Indented);
            }

            foreach (var file in release.Files)
            {
                // Sizes are checked before the lock, stage or any file is touched, so an
                // incomplete source fails with nothing changed.
                if (!source.TryGetValue(file.Path, out Content content) || content.Size != file.Size)
                    throw new ReleaseNotReadyException("The release upload is incomplete or has the wrong file size: " + file.Path);
            }

            string target = Path.GetFullPath(destination);
            // The folder is created first so the reparse check below inspects the real directory
            // rather than finding nothing.
            Directory.CreateDirectory(target);
            RejectReparsePoint(target);
            string lockPath = Path.Combine(target, LockName);
            RejectReparsePoint(lockPath);
            // FileShare.None makes a concurrent Apply on the same folder fail to open the lock
            // until this stream is disposed.
            using (new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // Each run gets a new GUID-named stage; ValidateRelativePath rejects manifest
                // paths starting with StagePrefix, so no entry can land inside it.
                string stage = Path.Combine(target, StagePrefix + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                var committed = new List<Change>();
                var stagedFiles = new List<Entry>();
                // Becomes false only when rollback itself fails, which keeps the stage and its
                // backups on disk for recovery.
                bool completed = true;
                try
                {
                    string manifestPath = Path.Combine(target, ManifestName);
                    RejectReparsePoint(manifestPath);
                    string previousJson = File.Exists(manifestPath) ? File.ReadAllText(manifestPath) : null;
                    // Worked out before anything moves, from the manifest currently installed.
                    var obsolete = ObsoleteFiles(previousJson, release);
                    // Sum of declared sizes; for files of 10 and 30 bytes it is 40, and skipped
                    // files still add to processed so progress can reach 40.
                    long totalBytes = release.Files.Sum(file => file.Size);
                    long processed = 0;
                    foreach (var entry in release.Files)
                    {
                        CheckCancellation(cancelled);
                        string output = TargetPath(target, entry.Path);
                        progress(processed, totalBytes, entry.Path);
                        // A file is skipped only when it exists and its size and hash already
                        // match, unless repair forces restaging.
                        if (repair || !File.Exists(output) || !CheckHash(output, entry, cancelled))
                        {
                            // Staged copies mirror the relative path under stage/new, which Commit
                            // later reads by the same path.
                            string stagedFile = TargetPath(Path.Combine(stage, "new"), entry.Path);
                            Directory.CreateDirectory(Path.GetDirectoryName(stagedFile));
                            using (Stream input = source[entry.Path].Open())
                            using (FileStream stagedOutput = new FileStream(stagedFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                            {
                                byte[] buffer = new byte[1024 * 1024];
                                long fileBytes = 0;
                                int read;
                                while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    CheckCancellation(cancelled);
                                    fileBytes += read;
                                    // Stops a source that yields more bytes than declared; a short
                                    // stream fails the hash check below because CheckHash compares
                                    // length first.
                                    if (fileBytes > entry.Size)
                                        throw new InvalidDataException("The transfer exceeded the declared file size: " + entry.Path);

                                    stagedOutput.Write(buffer, 0, read);
                                    progress(processed + fileBytes, totalBytes, entry.Path);
                                }
                            }

                            if (!CheckHash(stagedFile, entry, cancelled))
                                throw new InvalidDataException("The downloaded file did not match SHA-256: " + entry.Path);

                            // processed advances by the declared size, which equals fileBytes once
                            // the hash has matched.
                            processed += entry.Size;
                            stagedFiles.Add(entry);
                        }
                        else processed += entry.Size;
                    }

                    CheckCancellation(cancelled);

                    // Keep all unchanged game files in place while the next release uploads. Only
                    // move a file aside into the private stage at the final commit point.
                    int removed = 0;
                    // Only obsolete files whose contents still match the previous manifest are
                    // moved aside; a missing or locally altered file is left in place and not
                    // counted.
                    foreach (var entry in obsolete)
                    {
                        string existing = TargetPath(target, entry.Path);
                        if (!File.Exists(existing) || !CheckHash(existing, entry, cancelled)) continue;
                        string backup = TargetPath(Path.Combine(stage, "old"), entry.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        // Moved into stage/old and recorded, so rollback can move it back to its
                        // original path.
                        File.Move(existing, backup);
                        committed.Add(new Change { Output = existing, Backup = backup, HadOriginal = true });
                        removed++;
                    }

                    // Staged files are swapped in only after every download and removal step has
                    // succeeded.
                    foreach (var entry in stagedFiles)
                    {
                        CheckCancellation(cancelled);
                        Commit(TargetPath(Path.Combine(stage, "new"), entry.Path), TargetPath(target, entry.Path),
                            TargetPath(Path.Combine(stage, "old"), entry.Path), committed);
                    }

                    CheckCancellation(cancelled);
                    // The manifest is committed last, so a failure earlier leaves the old manifest
                    // describing the restored files; an unchanged manifest is not rewritten.
                    if (previousJson != json)
                    {
                        string manifestTemp = Path.Combine(stage, ManifestName);
                        File.WriteAllText(manifestTemp, json);
                        Commit(manifestTemp, manifestPath, Path.Combine(stage, "old-manifest"), committed);
                    }
                    return new Result { ChangedFiles = stagedFiles.Count, RemovedFiles = removed, Version = release.Version };
                }
                catch (Exception exception)
                {
                    try
                    {
                        // Undone newest first: a replaced file gets its backup swapped back, a
                        // moved-away file is moved back, and a newly created file is deleted.
                        for (int i = committed.Count - 1; i >= 0; i--)
                        {
                            var change = committed[i];
                            if (change.HadOriginal && File.Exists(change.Output))
                                File.Replace(change.Backup, change.Output, null);
                            else if (change.HadOriginal)
                                File.Move(change.Backup, change.Output);
                            else File.Delete(change.Output);
                        }
                    }
                    catch (Exception rollback)
                    {
                        // Leaving completed false skips the finally cleanup so the files named in
                        // the message survive.
                        completed = false;
                        throw new IOException(
                            "The update stopped and could not fully restore the previous files. Recovery files are in " + stage,
                            new AggregateException(exception, rollback));
                    }

                    // Rollback succeeded, so the original exception, including cancellation,
                    // propagates unchanged.
                    throw;
                }
                finally
                {
                    if (completed)
                    {
                        // Cleanup is best effort; a leftover stage does not clash with later runs,
                        // since each uses a new GUID name.
                        try { Directory.Delete(stage, true); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
        }

        /// <summary>
        /// Exactly one path, compared case-insensitively, is optional: Apply drops it when the
        /// source lacks it and PatchUpdate skips it when it is not installed.
        /// </summary>
        public static bool IsOptional(string path)
        {
            return string.Equals(path, "models/Llama-3.2-3B-Instruct-Q4_K_M.gguf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Files in the previous manifest that the next release no longer lists, excluding the two
        /// user content folders; an absent or unparseable previous manifest yields none, so nothing
        /// is removed.
        /// </summary>
        private static Entry[] ObsoleteFiles(string previousJson, Release next)
        {
            if (previousJson == null) return new Entry[0];
            Release previous;
            try { previous = ParseManifest(previousJson); }
            catch (Exception) { return new Entry[0]; }
            var current = new HashSet<string>(next.Files.Select(file => file.Path), StringComparer.OrdinalIgnoreCase);
            return previous.Files.Where(file => !current.Contains(file.Path) && !IsUserContent(file.Path)).ToArray();
        }

        private static bool IsUserContent(string path)
        {
            return path.StartsWith("GrandTheftAus_Data/StreamingAssets/Mods/", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("GrandTheftAus_Data/StreamingAssets/edits/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// When output exists, File.Replace swaps in the source and leaves the old content at
        /// backup; otherwise a plain move. The change is recorded only after the move succeeds, so
        /// rollback never reverses a step that did not happen.
        /// </summary>
        private static void Commit(string source, string output, string backup, ICollection<Change> committed)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            bool hadOriginal = File.Exists(output);
            if (hadOriginal)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.Replace(source, output, backup);
            }
            else File.Move(source, output);
            committed.Add(new Change { Output = output, Backup = backup, HadOriginal = hadOriginal });
        }

        /// <summary>
        /// Validates the path, then joins it one '/' segment at a time, rejecting a reparse point
        /// at each existing level; "a/b.dll" checks root\a and then root\a\b.dll, but not root
        /// itself.
        /// </summary>
        internal static string TargetPath(string root, string relative)
        {
            ValidateRelativePath(relative);
            string target = root;
            foreach (string part in relative.Split('/'))
            {
                target = Path.Combine(target, part);
                RejectReparsePoint(target);
            }
            return target;
        }

        /// <summary>
        /// A missing path passes, because the file or folder may be created afterwards.
        /// </summary>
        private static void RejectReparsePoint(string path)
        {
            try
            {
                // Updates are never allowed to write through an existing junction/symlink.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Updates cannot write through a junction or symbolic link: " + path);
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// Device names optionally followed by spaces and then a dot or the end, so "nul",
        /// "CON.txt" and "aux .log" match but "console" does not; superscript digits are covered
        /// for COM and LPT.
        /// </summary>
        private static readonly Regex WindowsReservedName =
            new Regex(@"\A(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³]) *(?:\.|\z)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Rejects empty paths and the names of the updater's own lock, stage and manifest. A
        /// segment fails when it is empty, as in "a//b", when trimming spaces or trailing dots
        /// changes it (so ".." fails), when it holds an invalid file-name character, or when it is
        /// a device name.
        /// </summary>
        private static void ValidateRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) ||
                path.StartsWith(StagePrefix, StringComparison.OrdinalIgnoreCase) ||
                path.Equals(ManifestName, StringComparison.OrdinalIgnoreCase) ||
                path.Equals(LockName, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The update manifest contains a reserved or empty file path.");

            foreach (string part in path.Split('/'))
            {
                // Windows also rejects a final dot and makes CON/NUL/... a device name.
                if (part.Length == 0 || part != part.Trim().TrimEnd('.') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    WindowsReservedName.IsMatch(part))
                    throw new InvalidDataException("The update manifest contains an invalid Windows path: " + path);
            }
        }

        /// <summary>
        /// Compares length first as a cheap reject, then streams the file in 1 MiB blocks through
        /// SHA-256 and compares the hex digest case-insensitively.
        /// </summary>
        private static bool CheckHash(string path, Entry entry, Func<bool> cancelled)
        {
            var info = new FileInfo(path);
            if (info.Length != entry.Size) return false;
            using (var sha = SHA256.Create())
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
            {
                byte[] buffer = new byte[1024 * 1024];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    CheckCancellation(cancelled);
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                }
                // The empty final block completes the digest after all data went through
                // TransformBlock.
                sha.TransformFinalBlock(buffer, 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "").Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void CheckCancellation(Func<bool> cancelled)
        {
            if (cancelled()) throw new OperationCanceledException();
        }
    }
}
