using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using QuaroTia.Core.Models;

namespace QuaroTia.Core.Services
{
    /// <summary>
    /// Advanced scan service — implements:
    ///  • Phase 1: Enumeration of existing media files
    ///  • Phase 2: Filesystem metadata scan for deleted files (NTFS $MFT, exFAT, FAT12/16/32 dir entries)
    ///  • Phase 3: Read-only signature carving
    ///  • Deduplication (path set)
    ///  • Progress reporting mapped per phase
    /// </summary>
    public class AdvancedScanService
    {
        /// <summary>
        /// Raised once for each result right after it is added to the list, on the thread-pool
        /// thread running that phase, so handlers see items while the scan is still running; only
        /// items that passed the shared dedup set are raised.
        /// </summary>
        public event Action<ScanResult> FileFound;

        // ── Entry point ──────────────────────────────────────────────────────
        public async Task<List<ScanResult>> DeepScanDriveAsync(
            string driveLetter,
            string carvingDestinationFolder,
            IProgress<ScanProgressInfo> progress = null,
            ManualResetEventSlim pauseHandle = null,
            CancellationToken ct = default)
        {
            // The initial capacity of 8192 only reserves space, and the list grows past it; every
            // phase appends to this same list under a lock on the list object.
            var results = new List<ScanResult>(8192);
            // Dedup keys shared by all phases: live and metadata-found files use the upper-cased
            // FullPath (or Name), while carved hits use a "CARVED:letter:offset" key, so a live
            // file from phase 1 is skipped when a metadata parser reports the same path.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // This is the DriveInfo.DriveFormat string, or "Unknown" when the drive can't be
            // queried; with "Unknown" none of the filesystem flags below is set, so phase 2 does
            // nothing.
            string fsType = DetectFilesystem(driveLetter);
            // Gives a single upper-case letter, e.g. "e:\" gives "E", which is stamped on every
            // result as DriveLetter.
            string dl = NormaliseLetter(driveLetter);
            // Phases 2 and 3 read raw volume structures and run only when this is true, so a
            // non-elevated scan returns live files alone.
            bool isAdmin = IsAdministrator();
            
            // Explicit boolean checks for filesystem type
            bool isNTFS = fsType.Equals("NTFS", StringComparison.OrdinalIgnoreCase);
            bool isExFAT = fsType.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
            // This is also true for "FAT", "FAT12" and "FAT16", since they start with "FAT"; the
            // phase 2 chain below tests isFAT1216 before isFAT32, so those names still reach the
            // FAT12/16 parser.
            bool isFAT32 = fsType.Equals("FAT32", StringComparison.OrdinalIgnoreCase) || 
                          (fsType.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) && !isExFAT);
            // Windows names FAT12 and FAT16 volumes "FAT"
            bool isFAT1216 = fsType.Equals("FAT16", StringComparison.OrdinalIgnoreCase) ||
                            fsType.Equals("FAT12", StringComparison.OrdinalIgnoreCase) ||
                            fsType.Equals("FAT", StringComparison.OrdinalIgnoreCase);

            // If it's FAT type, double-check
            if (!isFAT32 && !isFAT1216 && !isNTFS && !isExFAT && fsType.StartsWith("FAT", StringComparison.OrdinalIgnoreCase))
            {
                isFAT32 = true; // Default to FAT32 for FAT filesystem
            }

            // ── Step 1: Regular file enumeration (live files) ────────────────
            Report(progress, 0, $"Deep scan starting on {driveLetter} ({fsType})…");

            // Phase 1: Always scan existing files first
            Report(progress, 0, "Phase 1/3: Scanning existing files…");
            // Phase 1 maps its own 0–100 progress onto 0–30 of the overall bar; it runs even
            // without admin rights, and it is the only phase that receives the pause handle.
            await ScanExistingFiles(driveLetter, dl, fsType, results, seen, WrapProgress(progress, 0, 30), pauseHandle, ct);

            // Phase 2: Deleted files via filesystem metadata (Admin required)
            if (!ct.IsCancellationRequested && isAdmin)
            {
                // At most one parser runs; a volume that matches none of the flags gets no
                // deleted-file metadata scan.
                if (isNTFS)
                {
                    // NTFS $MFT parsing
                    Report(progress, 30, "Phase 2/3: Parsing NTFS $MFT for deleted files…", null, results.Count);
                    // Each metadata scan reports into the 30–60 band of the overall bar.
                    await ScanNTFSDeleted(driveLetter, dl, fsType, results, seen, WrapProgress(progress, 30, 60), ct);
                }
                else if (isExFAT)
                {
                    // exFAT directory parsing
                    Report(progress, 30, "Phase 2/3: Scanning exFAT directory entries for deleted files…", null, results.Count);
                    await ScanExFATDeleted(driveLetter, dl, fsType, results, seen, WrapProgress(progress, 30, 60), ct);
                }
                else if (isFAT1216)
                {
                    // FAT12/FAT16 directory parsing
                    Report(progress, 30, $"Phase 2/3: Scanning {fsType} directory entries for deleted files…", null, results.Count);
                    await ScanFAT1216Deleted(driveLetter, dl, fsType, results, seen, WrapProgress(progress, 30, 60), ct);
                }
                else if (isFAT32)
                {
                    // FAT32 deleted file scan
                    Report(progress, 30, "Phase 2/3: Scanning FAT32 directory entries for deleted files…", null, results.Count);
                    await ScanFAT32Deleted(driveLetter, dl, fsType, results, seen, WrapProgress(progress, 30, 60), ct);
                }
            }

            // Phase 3: Signature carving (read-only raw sectors, Admin required)
            if (!ct.IsCancellationRequested && isAdmin)
            {
                Report(progress, 60, "Phase 3/3: Raw signature carving (read-only)…", null, results.Count);
                // Carving reports into 60–99; the final 100 is reported only after the folder
                // cleanup below.
                await SignatureCarvingReadOnly(driveLetter, dl, results, seen, WrapProgress(progress, 60, 99), ct);
            }

            // Ensure all results have a FolderPath
            foreach (var f in results)
            {
                // Deleted files left with no folder (carved hits always have "", and exFAT and
                // FAT12/16 results keep whatever their parser set) are grouped under a fixed
                // "\Lost Files" folder; live files and directories are not touched.
                if (f.IsDeleted && string.IsNullOrEmpty(f.FolderPath) && !f.IsDirectory)
                {
                    f.FolderPath = @"\Lost Files";
                }
            }

            // FilesFound carries the final deduplicated count, including live files.
            Report(progress, 100, $"Deep scan complete — {results.Count} items found", null, results.Count);
            return results;
        }

        // ── Phase 1 ──────────────────────────────────────────────────────────
        private async Task ScanExistingFiles(
            string drive, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            ManualResetEventSlim pause,
            CancellationToken ct)
        {
            // The walk runs on a thread-pool thread; if ct is already cancelled before it starts,
            // the task is cancelled and the await throws OperationCanceledException.
            await Task.Run(() =>
            {
                var root = NormaliseRoot(drive);
                // A queue makes the walk breadth-first, so shallower folders are reported before
                // deeper ones.
                var queue = new Queue<string>();
                queue.Enqueue(root);

                while (queue.Count > 0 && !ct.IsCancellationRequested)
                {
                    // Blocks while the handle is reset; Wait(ct) throws OperationCanceledException
                    // if cancellation arrives while paused, and the throw sits outside the try
                    // blocks, so the whole scan ends with that exception.
                    pause?.Wait(ct);
                    var dir = queue.Dequeue();

                    try
                    {
                        // Files are enumerated lazily; an access or IO error partway through drops
                        // the rest of this folder's files, but the subfolder step below still
                        // runs.
                        foreach (var fp in Directory.EnumerateFiles(dir))
                        {
                            if (ct.IsCancellationRequested) break;
                            var ext = Path.GetExtension(fp);
                            // The extension check is case-insensitive; a file with no extension
                            // yields "", which is in none of the sets.
                            if (!IsMedia(ext)) continue;
                            // An upper-cased full path matches the key format the metadata phases
                            // build, which lets later phases skip files already listed here.
                            var key = fp.ToUpperInvariant();
                            if (!seen.Add(key)) continue;

                            FileInfo fi;
                            try { fi = new FileInfo(fp); }
                            catch { continue; }
                            // Zero-byte files are dropped; they still occupy their dedup key.
                            if (fi.Length == 0) continue;

                            var r = new ScanResult
                            {
                                Name = fi.Name,
                                Type = GetFileType(ext),
                                Size = fi.Length,
                                FullPath = fp,
                                FolderPath = dir.TrimEnd('\\'),
                                LastModified = fi.LastWriteTime,
                                IsDeleted = false,
                                IsDirectory = false,
                                Status = "Existing",
                                IntegrityScore = 100,
                                FileSystem = fsType,
                                DriveLetter = dl
                            };
                            lock (results) results.Add(r);
                            FileFound?.Invoke(r);
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (IOException) { }
                    catch { }

                    try
                    {
                        // Subfolders whose names start with "$" are never entered; an error while
                        // listing subfolders only stops descent below this folder.
                        foreach (var sd in Directory.EnumerateDirectories(dir))
                        {
                            var n = Path.GetFileName(sd);
                            if (!string.IsNullOrEmpty(n) && !n.StartsWith("$"))
                                queue.Enqueue(sd);
                        }
                    }
                    catch { }
                }
            }, ct);
        }

        // ── Phase 2A: NTFS $MFT ──────────────────────────────────────────────
        private async Task ScanNTFSDeleted(
            string drive, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            CancellationToken ct)
        {
            await Task.Run(() =>
            {
                // Any exception from the MFT parser or the loop ends phase 2 quietly; results
                // already added are kept and the scan goes on to carving.
                try
                {
                    // The parser returns its whole list before any filtering here; its progress
                    // goes through the 30–60 wrapped reporter.
                    var found = NTFSParser.ParseMFTForDeletedFiles(drive, progress, ct);
                    foreach (var r in found)
                    {
                        if (ct.IsCancellationRequested) break;
                        // Directories and non-media names are dropped; a null Name gives an empty
                        // extension, which no set contains.
                        if (r.IsDirectory) continue; // Skip directories, media only
                        var ext = Path.GetExtension(r.Name ?? "");
                        if (!IsMedia(ext)) continue;

                        // The drive, filesystem and status fields are overwritten with this
                        // service's values, whatever the parser filled in.
                        r.DriveLetter = dl;
                        r.FileSystem = fsType;
                        r.IsDeleted = true;
                        r.IsDirectory = false;
                        r.Status = "Deleted - Recoverable";

                        // Reconstruct proper folder path from FullPath
                        ReconstructFolderPath(r, drive);

                        // The key falls back from FullPath to Name to a new GUID, so an entry with
                        // neither is never counted as a duplicate.
                        var key = (r.FullPath ?? r.Name ?? Guid.NewGuid().ToString()).ToUpperInvariant();
                        if (!seen.Add(key)) continue;

                        lock (results) results.Add(r);
                        FileFound?.Invoke(r);
                    }
                }
                catch (Exception)
                {
                }
            }, ct);
        }

        // ── Phase 2B: FAT32 Deleted File Scan ────────────────────────────────
        private async Task ScanFAT32Deleted(
            string drive, string dl, string fsType,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            CancellationToken ct)
        {
            await Task.Run(() =>
            {
                using (var parser = new FAT32Parser())
                {
                    // When Open returns false, phase 2 ends with no results; the using block
                    // disposes the parser on every path. Unlike the NTFS phase, there is no catch
                    // here, so parser exceptions leave the scan.
                    if (!parser.Open(drive)) return;

                    var found = parser.FindDeletedFiles(progress, ct);
                    foreach (var r in found)
                    {
                        if (ct.IsCancellationRequested) break;
                        if (r.IsDirectory) continue; // Skip directories, media only
                        var ext = Path.GetExtension(r.Name ?? "");
                        if (!IsMedia(ext)) continue;

                        r.DriveLetter = dl;
                        r.FileSystem = fsType;
                        r.IsDeleted = true;
                        r.IsDirectory = false;
                        r.Status = "Deleted - Recoverable";

                        // Derive FolderPath from FullPath
                        if (!string.IsNullOrEmpty(r.FullPath) && r.FullPath.Contains("\\"))
                        {
                            // FolderPath becomes the directory part of FullPath, e.g.
                            // "\DCIM\a.jpg" gives "\DCIM"; a FullPath with no backslash keeps the
                            // parser's own FolderPath.
                            r.FolderPath = Path.GetDirectoryName(r.FullPath) ?? "";
                        }

                        var key = (r.FullPath ?? r.Name ?? Guid.NewGuid().ToString()).ToUpperInvariant();
                        if (!seen.Add(key)) continue;

                        lock (results) results.Add(r);
                        FileFound?.Invoke(r);
                    }
                }
            }, ct);
        }

        // ── Phase 2C: exFAT Deleted File Scan ────────────────────────────────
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
                    if (!parser.Open(drive)) return;

                    // Unlike FAT32, exFAT results keep their parser's FolderPath unchanged; empty
                    // ones become "\Lost Files" at the end.
                    var found = parser.FindDeletedFiles(drive, progress, ct);
                    foreach (var r in found)
                    {
                        if (ct.IsCancellationRequested) break;
                        if (r.IsDirectory) continue;
                        var ext = Path.GetExtension(r.Name ?? "");
                        if (!IsMedia(ext)) continue;

                        r.DriveLetter = dl;
                        r.FileSystem = fsType;
                        r.IsDeleted = true;
                        r.IsDirectory = false;
                        r.Status = "Deleted - Recoverable";

                        var key = (r.FullPath ?? r.Name ?? Guid.NewGuid().ToString()).ToUpperInvariant();
                        if (!seen.Add(key)) continue;

                        lock (results) results.Add(r);
                        FileFound?.Invoke(r);
                    }
                }
            }, ct);
        }

        // ── Phase 2D: FAT12/FAT16 Deleted File Scan ─────────────────────────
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
                    if (!parser.Open(drive)) return;

                    // Same flow as exFAT: the Open check, the media filter, the field overwrite
                    // and the path-based dedup, with no folder rewriting.
                    var found = parser.FindDeletedFiles(drive, progress, ct);
                    foreach (var r in found)
                    {
                        if (ct.IsCancellationRequested) break;
                        if (r.IsDirectory) continue;
                        var ext = Path.GetExtension(r.Name ?? "");
                        if (!IsMedia(ext)) continue;

                        r.DriveLetter = dl;
                        r.FileSystem = fsType;
                        r.IsDeleted = true;
                        r.IsDirectory = false;
                        r.Status = "Deleted - Recoverable";

                        var key = (r.FullPath ?? r.Name ?? Guid.NewGuid().ToString()).ToUpperInvariant();
                        if (!seen.Add(key)) continue;

                        lock (results) results.Add(r);
                        FileFound?.Invoke(r);
                    }
                }
            }, ct);
        }

        // ── Phase 3: Signature carving (read-only, no write to source) ───────
        private async Task SignatureCarvingReadOnly(
            string drive, string dl,
            List<ScanResult> results, HashSet<string> seen,
            IProgress<ScanProgressInfo> progress,
            CancellationToken ct)
        {
            await Task.Run(() =>
            {
                try
                {
                    var carver = new SignatureCarver();
                    // Carving works on raw sectors of the volume and, unlike the metadata phases,
                    // does no extension filtering here.
                    var found = carver.CarveVolumeReadOnly(drive, progress, ct);

                    foreach (var r in found)
                    {
                        if (ct.IsCancellationRequested) break;
                        // Carved hits get fixed values: integrity 75 (against 100 for live files)
                        // and an empty FolderPath, so the final pass files them under "\Lost
                        // Files"; FileSystem is not set here.
                        r.DriveLetter = dl;
                        r.IsDeleted = true;
                        r.IsDirectory = false;
                        r.Status = "Deleted - Recoverable (Carved)";
                        r.IntegrityScore = 75;
                        r.FolderPath = "";

                        // The key is built from the drive letter and sector offset, e.g.
                        // "CARVED:E:4096", so repeated hits at one offset collapse, but it can
                        // never match a path key from earlier phases.
                        string key = $"CARVED:{dl}:{r.SectorOffset}";
                        if (!seen.Add(key)) continue;
                        lock (results) results.Add(r);
                        FileFound?.Invoke(r);
                    }
                }
                catch (Exception)
                {
                }
            }, ct);
        }

        // ── Helper: Reconstruct proper folder path from FullPath ──────────────
        private void ReconstructFolderPath(ScanResult r, string drive)
        {
            // With no FullPath, the parser's FolderPath is left as it was.
            if (string.IsNullOrEmpty(r.FullPath)) return;

            // Extract path portion after the ] marker
            string pathPart = r.FullPath;
            // Everything after the first ']' is taken as the path; if ']' is the last character,
            // the whole string is kept. Example: "x] DCIM\100\a.jpg" on drive "E:\" gives pathPart
            // "DCIM\100\a.jpg" and FolderPath "E:\DCIM\100".
            int markerIdx = pathPart.IndexOf(']');
            if (markerIdx >= 0 && markerIdx + 1 < pathPart.Length)
            {
                pathPart = pathPart.Substring(markerIdx + 1).TrimStart();
            }

            // A bare file name with no backslash has no folder, so FolderPath is cleared; the end
            // of DeepScanDriveAsync then turns it into "\Lost Files".
            if (string.IsNullOrEmpty(pathPart) || !pathPart.Contains("\\"))
            {
                r.FolderPath = "";
                return;
            }

            // Extract directory
            int lastBackslash = pathPart.LastIndexOf('\\');
            // An index of 0 means a path like "\a.jpg" that sits in the root, which is also stored
            // as an empty folder.
            if (lastBackslash > 0)
            {
                r.FolderPath = drive.TrimEnd('\\') + "\\" + pathPart.Substring(0, lastBackslash);
            }
            else
            {
                r.FolderPath = "";
            }
        }

        // ── Helpers ──────────────────────────────────────────────────────────
        private static readonly HashSet<string> PhotoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Standard Photos
            ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".tif", ".webp", ".heic", ".heif",
            // Professional RAW Formats - ALL CAMERA BRANDS
            ".raw", ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".orf", ".rw2", ".dng",
            ".pef", ".raf", ".3fr", ".erf", ".mef", ".mos", ".mrw", ".ptx", ".r3d", ".x3f",
            ".rwl", ".kdc", ".dcr", ".bay", ".wbmp", ".tga", ".psd", ".svg"
        };

        private static readonly HashSet<string> VideoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // All Video Formats
            ".mp4", ".mov", ".avi", ".mkv", ".wmv", ".flv", ".webm", ".m4v", ".3gp", ".3g2",
            ".mts", ".m2ts", ".ts", ".mpg", ".mpeg", ".vob", ".divx", ".xvid", ".rm", ".rmvb",
            ".asf", ".dv", ".f4v", ".m2v", ".ogv"
        };

        private static readonly HashSet<string> AudioExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // All Audio Formats
            ".mp3", ".wav", ".aac", ".flac", ".ogg", ".m4a", ".wma", ".aiff", ".opus", ".ape",
            ".alac", ".ra", ".mid", ".midi", ".amr", ".ac3", ".dts", ".mka"
        };

        /// <summary>
        /// Matching is case-insensitive through the sets' comparer; the sets share no extensions,
        /// so each media extension belongs to exactly one type.
        /// </summary>
        private static bool IsMedia(string ext) => PhotoExts.Contains(ext) || VideoExts.Contains(ext) || AudioExts.Contains(ext);

        /// <summary>
        /// Sets are tested in order: photo, then video, then audio; for any extension that passed
        /// IsMedia, one of the first three returns.
        /// </summary>
        private static string GetFileType(string ext)
        {
            if (PhotoExts.Contains(ext)) return "Photo";
            if (VideoExts.Contains(ext)) return "Video";
            if (AudioExts.Contains(ext)) return "Audio";
            return "File";
        }

        /// <summary>
        /// "E:" and "E:\" both become "E:\"; the trailing backslash points at the root rather than
        /// the drive's current directory.
        /// </summary>
        private static string NormaliseRoot(string d) =>
            d.TrimEnd('\\') + "\\";

        /// <summary>
        /// Trailing '\', ':' and '/' are stripped and the first character is taken, e.g. "e:\"
        /// gives "E"; an input that is empty after trimming makes Substring throw.
        /// </summary>
        private static string NormaliseLetter(string d) =>
            d.TrimEnd('\\', ':', '/').Substring(0, 1).ToUpperInvariant();

        private static string DetectFilesystem(string dl)
        {
            try
            {
                // DriveInfo takes a letter such as "E"; reading DriveFormat throws for a drive
                // that isn't ready, which falls into the catch.
                var di = new DriveInfo(dl.TrimEnd('\\').TrimEnd(':'));
                return di.DriveFormat;
            }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Any exception while reading the identity or role counts as not elevated, which turns off
        /// phases 2 and 3.
        /// </summary>
        private static bool IsAdministrator()
        {
            try
            {
                var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                return new WindowsPrincipal(identity)
                    .IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }

        /// <summary>
        /// A null parent gives a null child, so the phases skip reporting instead of building a
        /// wrapper.
        /// </summary>
        private static IProgress<ScanProgressInfo> WrapProgress(
            IProgress<ScanProgressInfo> parent, int lo, int hi)
        {
            if (parent == null) return null;
            // Progress<T> captures the synchronization context current when WrapProgress is called
            // and posts each child report there before it is forwarded to the parent.
            return new Progress<ScanProgressInfo>(info =>
            {
                // Maps the child percent linearly into [lo, hi]: with lo 30, hi 60 and child 50,
                // the result is 30 + (int)(50 * 30 / 100.0) = 45.
                int adjusted = lo + (int)(info.Percent * (hi - lo) / 100.0);
                parent.Report(new ScanProgressInfo
                {
                    Percent = adjusted,
                    Phase = info.Phase,
                    CurrentFile = info.CurrentFile,
                    FilesFound = info.FilesFound
                });
            });
        }

        /// <summary>
        /// A null reporter is ignored; found defaults to 0, so the opening phase messages show zero
        /// items found.
        /// </summary>
        private static void Report(IProgress<ScanProgressInfo> p, int pct, string phase,
            string file = null, int found = 0)
            => p?.Report(new ScanProgressInfo { Percent = pct, Phase = phase, CurrentFile = file, FilesFound = found });
    }
}
