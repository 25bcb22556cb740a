/*
 * Finds photo, video and audio files on one drive in up to three phases and returns them as
 * ScanResult entries. ScanDriveAsync resets the file counter and works out the root, letter and
 * file-system name. It then walks existing folders. Next, only when the process is administrator
 * and the volume is NTFS, exFAT, FAT12/16 or FAT32, it hands the volume to a matching parser that
 * reports deleted entries. Last, it walks the Recycle Bin folders. All phases append to one
 * results list and share one case-insensitive seen set of upper-cased paths, so a path taken in an
 * earlier phase is not added again. FileFound fires for every entry added except Phase 1 folder
 * entries. Each phase gets a progress wrapper that maps its own 0–100 onto a slice of the overall
 * bar, and deleted files still lacking a folder end up under \Lost Folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaroTia.Core.Models;

namespace QuaroTia.Core.Services
{
    public class BasicScanService
    {
        /// <summary>
        /// Raised on whichever thread adds the entry; in Phase 2 that is a thread-pool thread
        /// inside Task.Run, so handlers run off the caller's context there.
        /// </summary>
        public event Action<ScanResult> FileFound;
        /// <summary>
        /// Caps how many media files Phase 1 accepts; it is checked in both the folder loop and the
        /// file loop and is also the divisor for Phase 1's progress. Phase 2 and Phase 3 entries
        /// are not counted against it.
        /// </summary>
        private const int MAX_FILES = 500000;
        /// <summary>
        /// Entries include the leading dot, as Path.GetExtension returns it, and match ignoring
        /// case, so ".JPG" matches ".jpg". A file in none of the three sets is skipped by Phase 1
        /// and Phase 3.
        /// </summary>
        public static readonly HashSet<string> PhotoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp",
            ".heic", ".heif", ".raw", ".cr2", ".cr3", ".nef", ".nrw", ".arw",
            ".srf", ".sr2", ".orf", ".rw2", ".dng", ".pef", ".raf", ".3fr",
            ".erf", ".mef", ".mos", ".mrw", ".ptx", ".r3d", ".x3f", ".rwl",
            ".kdc", ".dcr", ".bay", ".wbmp", ".xbm", ".xpm", ".pbm", ".pgm",
            ".ppm", ".ico", ".cur", ".tga", ".pcx", ".pct", ".psd", ".xcf",
            ".cdr", ".eps", ".ai", ".svg"
        };
        public static readonly HashSet<string> VideoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".flv", ".webm", ".m4v",
            ".3gp", ".3g2", ".mts", ".m2ts", ".ts", ".mpg", ".mpeg", ".vob",
            ".divx", ".xvid", ".rm", ".rmvb", ".asf", ".dv", ".f4v", ".m2v",
            ".ogv", ".hevc", ".h264", ".h265", ".mxf", ".roq"
        };
        public static readonly HashSet<string> AudioExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp3", ".wav", ".aac", ".flac", ".ogg", ".m4a", ".wma", ".aiff",
            ".opus", ".ape", ".alac", ".ra", ".mid", ".midi", ".amr", ".ac3",
            ".dts", ".awb", ".m4b", ".m4r", ".mka"
        };
        /// <summary>
        /// Matched against a single folder name, not a path, so a folder with one of these names is
        /// skipped at any depth, e.g. D:\Projects\Cache as well as C:\Windows, and its whole
        /// subtree is never queued.
        /// </summary>
        private static readonly HashSet<string> SkipFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Windows", "System32", "SysWOW64", "WinSxS",
            "SoftwareDistribution", "Prefetch", "CatRoot", "CatRoot2",
            "Temp", "Cache", "Logs"
        };
        /// <summary>
        /// Count of Phase 1 files accepted so far; kept on the instance and reset at the start of
        /// each ScanDriveAsync.
        /// </summary>
        private int _scannedFiles = 0;

        public async Task<List<ScanResult>> ScanDriveAsync(
            string drive,
            IProgress<ScanProgressInfo> progress = null,
            ManualResetEventSlim pause = null,
            CancellationToken ct = default)
        {
            _scannedFiles = 0;
            // E.g. input "e:" gives root "e:\" and letter "E".
            string root = NormaliseRoot(drive);
            string dl = NormaliseLetter(drive);
            // "Unknown" comes back when DriveInfo fails; then no file-system flag below is set and
            // Phase 2 does not run.
            string fsType = GetFileSystem(root);
            // Phase 2 opens the raw volume and is attempted only when elevated; otherwise a scan
            // is Phase 1 plus Phase 3.
            bool isAdmin = IsAdministrator();
            bool isNTFS = fsType.Equals("NTFS", StringComparison.OrdinalIgnoreCase);
            bool isExFAT = fsType.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
            // StartsWith("FAT") also matches "FAT", "FAT12" and "FAT16", so isFAT32 is true for
            // those too; that is why the FAT12/16 branch is tested before the FAT32 one.
            bool isFAT32 = fsType.Equals("FAT32", StringComparison.OrdinalIgnoreCase) ||
                          (fsType.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) && !isExFAT);
            // Windows names FAT12 and FAT16 volumes "FAT"
            bool isFAT1216 = fsType.Equals("FAT16", StringComparison.OrdinalIgnoreCase) ||
                            fsType.Equals("FAT12", StringComparison.OrdinalIgnoreCase) ||
                            fsType.Equals("FAT", StringComparison.OrdinalIgnoreCase);

            var results = new List<ScanResult>(8192);
            // One set for all phases, so a path taken by Phase 1 is not added again by Phase 3.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Report(progress, 0, $"Quick scan starting on {drive} ({fsType})…");

            // ── Phase 1: file system scan ─────────────────────────────
            Report(progress, 5, "Phase 1: Scanning existing files…");
            // Phase 1 reports 0–100 of its own, which WrapProgress maps to 5–40 overall.
            await ScanFileSystem(root, dl, fsType, results, seen, WrapProgress(progress, 5, 40), pause, ct);

            // A cancellation seen here skips later phases but still falls through to the Lost
            // Folders pass and the final report, so the partial list is returned.
            if (!ct.IsCancellationRequested)
            {
                // ── Phase 2: filesystem-specific deleted file scan ────────
                if (isAdmin)
                {
                    // At most one parser runs, chosen by file-system name; any other name, such as
                    // "Unknown", gets no deleted-file phase.
                    if (isNTFS)
                    {
                        Report(progress, 40, "Phase 2: Scanning NTFS $MFT for deleted files…", null, results.Count);
                        await ScanNTFSDeleted(drive, dl, fsType, results, seen, WrapProgress(progress, 40, 75), ct);
                    }
                    else if (isExFAT)
                    {
                        Report(progress, 40, "Phase 2: Scanning exFAT directory entries for deleted files…", null, results.Count);
                        await ScanExFATDeleted(drive, dl, fsType, results, seen, WrapProgress(progress, 40, 75), ct);
                    }
                    else if (isFAT1216)
                    {
                        Report(progress, 40, $"Phase 2: Scanning {fsType} directory entries for deleted files…", null, results.Count);
                        await ScanFAT1216Deleted(drive, dl, fsType, results, seen, WrapProgress(progress, 40, 75), ct);
                    }
                    else if (isFAT32)
                    {
                        Report(progress, 40, "Phase 2: Scanning FAT32 directory entries for deleted files…", null, results.Count);
                        await ScanFAT32Deleted(drive, dl, fsType, results, seen, WrapProgress(progress, 40, 75), ct);
                    }
                }

                if (!ct.IsCancellationRequested)
                {
                    // ── Phase 3: Recycle Bin ──────────────────────────────────
                    Report(progress, 75, "Phase 3: Scanning Recycle Bin…", null, results.Count);
                    await ScanRecycleBin(root, dl, fsType, results, seen, WrapProgress(progress, 75, 98), pause, ct);
                }
            }

            // Assign "\Lost Folders" to deleted files with no folder path
            int assignedLost = 0;
            // Runs after all phases, cancelled or not. Deleted non-folder entries whose parser or
            // path rebuild left FolderPath empty are grouped here; Recycle Bin entries already
            // carry "\Recycle Bin" and are left alone.
            foreach (var r in results)
            {
                if (r.IsDeleted && string.IsNullOrEmpty(r.FolderPath) && !r.IsDirectory)
                {
                    r.FolderPath = "\\Lost Folders";
                    assignedLost++;
                }
            }

            // The count includes Phase 1 folder entries as well as files.
            Report(progress, 100, $"Scan complete — {results.Count} items found", null, results.Count);
            return results;
        }

        // ── Phase 1: recursive file system scan ──────────────────────

        private async Task ScanFileSystem(
            string root, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            ManualResetEventSlim pause,
            CancellationToken ct)
        {
            // Breadth-first walk with an explicit queue, so shallow folders are listed before deep
            // ones and depth does not grow the call stack.
            var queue = new Queue<string>();
            // Keeps one folder entry per path even if a path is queued more than once.
            var addedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            queue.Enqueue(root);

            while (queue.Count > 0 && !ct.IsCancellationRequested && _scannedFiles < MAX_FILES)
            {
                // Blocks while the caller holds the event reset; if ct fires during the wait,
                // OperationCanceledException leaves the scan, as this call is outside any try.
                pause?.Wait(ct);
                string folder = queue.Dequeue();

                // Add folder itself as a scan result
                if (addedFolders.Add(folder))
                {
                    lock (results)
                    {
                        // For a root such as "E:\", GetFileName returns "" and GetDirectoryName
                        // returns null, so the root entry gets an empty Name and an empty
                        // FolderPath.
                        results.Add(new ScanResult
                        {
                            Name = Path.GetFileName(folder) ?? folder,
                            Type = "Folder",
                            IsDirectory = true,
                            IsDeleted = false,
                            Status = "Existing",
                            FullPath = folder,
                            FolderPath = Path.GetDirectoryName(folder) ?? "",
                            DriveLetter = dl,
                            FileSystem = fsType
                        });
                    }
                }

                try
                {
                    // EnumerateFiles is lazy, so an access or IO error can surface mid-loop; the
                    // catches then drop the rest of this folder's files, but its subfolders are
                    // still listed by the next try.
                    foreach (var filePath in Directory.EnumerateFiles(folder))
                    {
                        if (_scannedFiles >= MAX_FILES || ct.IsCancellationRequested) break;

                        string ext = Path.GetExtension(filePath);
                        if (!IsMedia(ext)) continue;

                        // Upper-casing plus the OrdinalIgnoreCase set means case variants of one
                        // path count once.
                        string key = filePath.ToUpperInvariant();
                        if (!seen.Add(key)) continue;

                        FileInfo fi;
                        // A FileInfo that cannot be built skips the file. Reading Length below
                        // hits the disk; a file that vanished throws FileNotFoundException, an
                        // IOException, which ends this folder's file loop.
                        try { fi = new FileInfo(filePath); }
                        catch { continue; }
                        // Empty files are neither counted nor reported.
                        if (fi.Length == 0) continue;

                        _scannedFiles++;
                        var r = new ScanResult
                        {
                            Name = fi.Name,
                            Type = GetFileType(ext),
                            Size = fi.Length,
                            FullPath = filePath,
                            FolderPath = folder.TrimEnd('\\'),
                            LastModified = fi.LastWriteTime,
                            IsDeleted = false,
                            Status = "Existing",
                            IntegrityScore = 100,
                            FileSystem = fsType,
                            DriveLetter = dl
                        };

                        lock (results) { results.Add(r); }
                        FileFound?.Invoke(r);

                        // Report progress every 500 files
                        if ((_scannedFiles % 500) == 0)
                        {
                            // E.g. at 250,000 files: 250000 * 40 / 500000 = 20, which WrapProgress
                            // turns into 5 + (int)(20 * 35 / 100.0) = 12 overall.
                            int pct = Math.Min(40, (_scannedFiles * 40) / MAX_FILES);
                            Report(progress, pct,
                                $"Found {_scannedFiles} existing files…",
                                fi.Name, results.Count);
                            // Yields briefly so the caller's context can handle the report; if ct
                            // fires here, TaskCanceledException is swallowed by the bare catch and
                            // the while condition then ends the walk.
                            await Task.Delay(1, ct);
                        }
                    }
                }
                catch (UnauthorizedAccessException) { }
                catch (IOException) { }
                catch { }

                try
                {
                    foreach (var sub in Directory.EnumerateDirectories(folder))
                    {
                        string n = Path.GetFileName(sub);
                        if (string.IsNullOrEmpty(n)) continue;
                        // Folders whose names start with "$", such as $Recycle.Bin, are not
                        // descended into; Phase 3 walks the bin on its own.
                        if (n.StartsWith("$")) continue;
                        if (SkipFolders.Contains(n)) continue;
                        queue.Enqueue(sub);
                    }
                }
                catch { }
            }
        }

        // ── Phase 2: NTFS $MFT deleted file scan ─────────────────────

        private async Task ScanNTFSDeleted(
            string drive, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            CancellationToken ct)
        {
            // Parsing and merging run on a thread-pool thread, which is why seen and results are
            // touched under locks here.
            await Task.Run(() =>
            {
                try
                {
                    var deleted = NTFSParser.ParseMFTForDeletedFiles(drive, progress, ct);
                    foreach (var r in deleted)
                    {
                        if (ct.IsCancellationRequested) break;
                        r.DriveLetter = dl;
                        r.FileSystem = fsType;
                        r.IsDeleted = true; // force deleted regardless of detection
                        // Sets FolderPath from the raw MFT path; FullPath stays in the parser's
                        // form, so the key below is built from that raw path.
                        ReconstructFolderPath(r, drive);

                        // An entry with no FullPath gets a fresh GUID key, so it is never treated
                        // as a duplicate.
                        string key = (r.FullPath?.ToUpperInvariant()) ?? Guid.NewGuid().ToString();
                        lock (seen)
                        {
                            if (!seen.Add(key)) continue;
                        }
                        lock (results) { results.Add(r); }
                        FileFound?.Invoke(r);
                    }
                }
                catch (Exception ex)
                {
                    // Failure is only logged; the scan goes on to Phase 3 with whatever entries
                    // were appended before the exception.
                    System.Diagnostics.Debug.WriteLine($"[NTFSParser] Failed: {ex.Message}");
                }
            }, ct);
        }

        // ── Phase 2b: FAT32 deleted file scan ────────────────────────

        private async Task ScanFAT32Deleted(
            string drive, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            CancellationToken ct)
        {
            await Task.Run(() =>
            {
                // The parser is disposed when the block ends, including the early return when the
                // volume cannot be opened, in which case this phase adds nothing.
                using (var parser = new FAT32Parser())
                {
                    if (!parser.Open(drive))
                    {
                        System.Diagnostics.Debug.WriteLine("[FAT32] Could not open volume for raw read");
                        return;
                    }

                    var deleted = parser.FindDeletedFiles(progress, ct);
                    foreach (var r in deleted)
                    {
                        if (ct.IsCancellationRequested) break;

                        r.DriveLetter = dl;
                        r.FileSystem = fsType;
                        r.IsDeleted = true;

                        // Assign folder path based on start cluster if possible
                        // FAT32 doesn't store parent cluster in short entries,
                        // so we assign to \Lost Folders by default (handled in ScanDriveAsync)
                        if (!string.IsNullOrEmpty(r.FullPath) && r.FullPath.Contains("\\"))
                        {
                            // E.g. FullPath "DCIM\IMG.JPG" gives FolderPath "DCIM"; a bare name
                            // keeps FolderPath as the parser set it.
                            r.FolderPath = Path.GetDirectoryName(r.FullPath) ?? "";
                        }

                        string key = (r.FullPath?.ToUpperInvariant()) ?? Guid.NewGuid().ToString();
                        lock (seen)
                        {
                            if (!seen.Add(key)) continue;
                        }
                        lock (results) { results.Add(r); }
                        FileFound?.Invoke(r);
                    }
                }
            }, ct);
        }

        // ── Phase 2c: exFAT deleted file scan ────────────────────────

        private async Task ScanExFATDeleted(
            string drive, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            CancellationToken ct)
        {
            await Task.Run(() =>
            {
                using (var parser = new ExFATParser())
                {
                    if (!parser.Open(drive))
                    {
                        System.Diagnostics.Debug.WriteLine("[exFAT] Could not open volume for raw read");
                        return;
                    }

                    // FolderPath is left exactly as the parser produced it; empty values become
                    // \Lost Folders in ScanDriveAsync.
                    var deleted = parser.FindDeletedFiles(drive, progress, ct);
                    foreach (var r in deleted)
                    {
                        if (ct.IsCancellationRequested) break;

                        r.DriveLetter = dl;
                        r.FileSystem = fsType;
                        r.IsDeleted = true;

                        string key = (r.FullPath?.ToUpperInvariant()) ?? Guid.NewGuid().ToString();
                        lock (seen) { if (!seen.Add(key)) continue; }
                        lock (results) { results.Add(r); }
                        FileFound?.Invoke(r);
                    }
                }
            }, ct);
        }

        // ── Phase 2d: FAT1216 deleted file scan ──────────────

        private async Task ScanFAT1216Deleted(
            string drive, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            CancellationToken ct)
        {
            await Task.Run(() =>
            {
                using (var parser = new FAT1216Parser())
                {
                    if (!parser.Open(drive))
                    {
                        System.Diagnostics.Debug.WriteLine($"[{fsType}] Could not open volume for raw read");
                        return;
                    }

                    // As in the exFAT phase, FolderPath is taken straight from the parser.
                    var deleted = parser.FindDeletedFiles(drive, progress, ct);
                    foreach (var r in deleted)
                    {
                        if (ct.IsCancellationRequested) break;

                        r.DriveLetter = dl;
                        r.FileSystem = fsType;
                        r.IsDeleted = true;

                        string key = (r.FullPath?.ToUpperInvariant()) ?? Guid.NewGuid().ToString();
                        lock (seen) { if (!seen.Add(key)) continue; }
                        lock (results) { results.Add(r); }
                        FileFound?.Invoke(r);
                    }
                }
            }, ct);
        }

        // ── Phase 3: Recycle Bin scan ─────────────────────────────────

        private async Task ScanRecycleBin(
            string root, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            ManualResetEventSlim pause,
            CancellationToken ct)
        {
            // Walks every subfolder of each bin found, with no skip list, no MAX_FILES limit and
            // no _scannedFiles count.
            await Task.Run(() =>
            {
                // On a case-insensitive volume "$Recycle.Bin" and "$RECYCLE.BIN" name the same
                // folder and both pass Directory.Exists; the seen set stops the second walk from
                // adding the same files again.
                string[] binNames = { "$Recycle.Bin", "$RECYCLE.BIN", "RECYCLED", "RECYCLER" };
                foreach (string b in binNames)
                {
                    string rbRoot = Path.Combine(root, b);
                    if (!Directory.Exists(rbRoot)) continue;

                    var queue = new Queue<string>();
                    queue.Enqueue(rbRoot);
                    while (queue.Count > 0 && !ct.IsCancellationRequested)
                    {
                        pause?.Wait(ct);
                        string folder = queue.Dequeue();
                        try
                        {
                            foreach (var fp in Directory.EnumerateFiles(folder))
                            {
                                string ext = Path.GetExtension(fp);
                                if (!IsMedia(ext)) continue;
                                string key = fp.ToUpperInvariant();
                                if (!seen.Add(key)) continue;
                                FileInfo fi;
                                try { fi = new FileInfo(fp); }
                                catch { continue; }
                                if (fi.Length == 0) continue;
                                // Every file here counts as deleted and has a fixed FolderPath, so
                                // the Lost Folders pass never changes it; IntegrityScore is 90,
                                // against 100 for Phase 1 files.
                                var r = new ScanResult
                                {
                                    Name = fi.Name,
                                    Type = GetFileType(ext),
                                    Size = fi.Length,
                                    FullPath = fp,
                                    FolderPath = "\\Recycle Bin",
                                    LastModified = fi.LastWriteTime,
                                    IsDeleted = true,
                                    Status = "Deleted - In Recycle Bin",
                                    IntegrityScore = 90,
                                    FileSystem = fsType,
                                    DriveLetter = dl
                                };
                                lock (results) { results.Add(r); }
                                FileFound?.Invoke(r);
                            }
                        }
                        catch { }
                        try
                        {
                            // An error listing one folder's children only skips those children;
                            // other queued folders are still walked.
                            foreach (var sub in Directory.EnumerateDirectories(folder))
                                queue.Enqueue(sub);
                        }
                        catch { }
                    }
                }
            }, ct);
        }

        // ── Folder path reconstruction ────────────────────────────────
        // Converts MFT path: "5]Photos\Private\photo.jpg"
        // Into drive-absolute: "E:\Photos\Private\photo.jpg"

        private void ReconstructFolderPath(ScanResult r, string drive)
        {
            // Entries without a FullPath keep whatever FolderPath the parser gave them.
            if (string.IsNullOrEmpty(r.FullPath)) return;

            string mftPath = r.FullPath;
            // Drops everything up to the first ']' and any leading spaces; if ']' is the last
            // character, the path is kept unchanged.
            int bracketIdx = mftPath.IndexOf(']');
            if (bracketIdx >= 0 && bracketIdx + 1 < mftPath.Length)
                mftPath = mftPath.Substring(bracketIdx + 1).TrimStart();

            // E.g. drive "E:\" and path "Photos\2019" give FolderPath "E:\Photos" and Name "2019";
            // "Photos" alone, with no backslash, gives FolderPath "E:".
            if (r.IsDirectory)
            {
                if (!string.IsNullOrEmpty(mftPath) && mftPath.Contains("\\"))
                {
                    int idx = mftPath.LastIndexOf('\\');
                    if (idx > 0)
                    {
                        r.FolderPath = drive.TrimEnd('\\') + "\\" + mftPath.Substring(0, idx);
                        r.Name = mftPath.Substring(idx + 1);
                    }
                    else
                        r.FolderPath = drive.TrimEnd('\\');
                }
                else
                    r.FolderPath = drive.TrimEnd('\\');
                return;
            }

            // E.g. "5]Photos\Private\photo.jpg" on "E:\" gives FolderPath "E:\Photos\Private",
            // with FullPath unchanged. A path with no backslash, or one starting with it, leaves
            // FolderPath empty, which ScanDriveAsync later turns into \Lost Folders.
            if (!string.IsNullOrEmpty(mftPath) && mftPath.Contains("\\"))
            {
                int lastSlash = mftPath.LastIndexOf('\\');
                r.FolderPath = lastSlash > 0
                    ? drive.TrimEnd('\\') + "\\" + mftPath.Substring(0, lastSlash)
                    : "";
            }
            else
                r.FolderPath = "";
        }

        // ── Helpers ───────────────────────────────────────────────────

        private static bool IsMedia(string ext) =>
            PhotoExts.Contains(ext) || VideoExts.Contains(ext) || AudioExts.Contains(ext);

        /// <summary>
        /// The three sets share no extension, so the order of the checks does not change the
        /// result.
        /// </summary>
        private static string GetFileType(string ext)
        {
            if (PhotoExts.Contains(ext)) return "Photo";
            if (VideoExts.Contains(ext)) return "Video";
            if (AudioExts.Contains(ext)) return "Audio";
            return "File";
        }

        /// <summary>
        /// E.g. "E", "E:", "E:\" and "E:/" all give "E:\"; "\\server\share" gives
        /// "\\server\share\".
        /// </summary>
        private static string NormaliseRoot(string drive)
        {
            drive = drive.TrimEnd('\\', '/');
            if (drive.Length == 1) return drive + ":\\";
            if (drive.Length == 2 && drive[1] == ':') return drive + "\\";
            if (!drive.EndsWith(":\\")) return drive + "\\";
            return drive;
        }

        private static string NormaliseLetter(string drive)
        {
            if (string.IsNullOrEmpty(drive)) return "";
            // Takes the first character after trimming, e.g. "e:\" gives "E".
            return drive.TrimEnd('\\', '/', ':').Substring(0,1).ToUpperInvariant();
        }

        private static string GetFileSystem(string path)
        {
            // DriveFormat gives names such as "NTFS", "exFAT" or "FAT32"; any exception, such as a
            // drive that is not ready, gives "Unknown".
            try { return new DriveInfo(Path.GetPathRoot(path)).DriveFormat; }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Any exception, such as on a platform without Windows identities, counts as not
        /// administrator, so Phase 2 is skipped.
        /// </summary>
        private static bool IsAdministrator()
        {
            try
            {
                var id = System.Security.Principal.WindowsIdentity.GetCurrent();
                var p = new System.Security.Principal.WindowsPrincipal(id);
                return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps a phase's 0–100 onto lo–hi, e.g. lo 40, hi 75 and a child report of 50 give 40 +
        /// (int)(50 * 35 / 100.0) = 57. No parent gives null, so the phase's own Report calls do
        /// nothing. Progress&lt;T&gt; posts each callback asynchronously, so forwarded reports may
        /// arrive after the phase has returned.
        /// </summary>
        private static IProgress<ScanProgressInfo> WrapProgress(
            IProgress<ScanProgressInfo> parent, int lo, int hi)
        {
            if (parent == null) return null;
            return new Progress<ScanProgressInfo>(info =>
                parent.Report(new ScanProgressInfo
                {
                    Percent = lo + (int)(info.Percent * (hi - lo) / 100.0),
                    Phase = info.Phase,
                    CurrentFile = info.CurrentFile,
                    FilesFound = info.FilesFound
                }));
        }

        /// <summary>
        /// Negative percentages are raised to 0, with no upper limit; FilesFound is 0 when no count
        /// is passed, as in the first two reports of a scan.
        /// </summary>
        private static void Report(IProgress<ScanProgressInfo> p,
            int pct, string phase, string file = null, int found = 0)
        {
            p?.Report(new ScanProgressInfo
            {
                Percent = Math.Max(0, pct),
                Phase = phase,
                CurrentFile = file,
                FilesFound = found
            });
        }
    }
}
