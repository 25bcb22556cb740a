/*
 * Copies a batch of files chosen for recovery into a destination folder, reading each file's bytes
 * by whatever route its metadata allows. RecoverFilesAsync groups the files by drive letter and
 * detects each drive's file system once. It opens at most one raw parser per FAT variant for each
 * group and disposes them when that group ends. Each file then tries, in order, a raw cluster
 * read, an NTFS record read, a plain copy of an existing file or a carved-sector extraction. Any
 * non-empty result is written under a sanitized, de-duplicated name while shared counters feed
 * progress reports. PreviewDeletedFile uses the same detection to read a capped prefix from
 * clusters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuaroTia.Core;

namespace QuaroTia.Core.Services
{
    public class RecoveryService
    {
        // ── Main entry: recover a list of RecoverableFile objects ──────────────
        public async Task<RecoveryResult> RecoverFilesAsync(
            List<RecoverableFile> files,
            string destinationFolder,
            IProgress<RecoveryProgress> progress,
            CancellationToken ct)
        {
            // Starts as a success; Success is set false on each early exit, and otherwise it is
            // recomputed at the end from the failure count.
            var result = new RecoveryResult { Success = true, RecoveredCount = 0, FailedCount = 0, Message = "", FailedFiles = new List<FailedRecovery>() };

            // A null or empty list returns at once with Success false and with no progress
            // reported.
            if (files == null || files.Count == 0)
            {
                result.Message = "No files to recover.";
                result.Success = false;
                return result;
            }

            // Ensure output folder exists
            if (!Directory.Exists(destinationFolder))
            {
                try { Directory.CreateDirectory(destinationFolder); }
                catch (Exception ex)
                {
                    result.Message = "Cannot create destination folder: " + ex.Message;
                    result.Success = false;
                    return result;
                }
            }

            // processed counts files started, including files counted as failed before the
            // per-file loop, and drives the percentage; recovered and failed are the outcome
            // tallies.
            int total = files.Count;
            int recovered = 0;
            int failed = 0;
            int processed = 0;

            // Group by drive so we can reuse parsers per drive
            var grouped = files.GroupBy(f => f.DriveLetter ?? "");

            // Files without a drive letter form one group under the empty key, and no raw parser
            // is opened for it, so its files only reach the NTFS, copy or carved branches.
            foreach (var group in grouped)
            {
                // Cancellation between groups breaks out of the loop and still builds the normal
                // summary from the counts so far.
                if (ct.IsCancellationRequested) break;

                string driveLetter = group.Key;
                string fs = DetectFileSystem(driveLetter);
                // Any name that begins with FAT and is not one of the FAT12/16 names counts as
                // FAT32.
                bool isFAT32 = fs.Equals("FAT32", StringComparison.OrdinalIgnoreCase)
                            || (fs.StartsWith("FAT", StringComparison.OrdinalIgnoreCase)
                                && !fs.Equals("exFAT", StringComparison.OrdinalIgnoreCase)
                                && !fs.Equals("FAT16", StringComparison.OrdinalIgnoreCase)
                                && !fs.Equals("FAT12", StringComparison.OrdinalIgnoreCase)
                                && !fs.Equals("FAT", StringComparison.OrdinalIgnoreCase));
                bool isExFAT = fs.Equals("exFAT", StringComparison.OrdinalIgnoreCase);
                // Windows names FAT12 and FAT16 volumes "FAT"
                bool isFAT1216 = fs.Equals("FAT16", StringComparison.OrdinalIgnoreCase)
                              || fs.Equals("FAT12", StringComparison.OrdinalIgnoreCase)
                              || fs.Equals("FAT", StringComparison.OrdinalIgnoreCase);

                // A parser is opened only when some file in the group has a nonzero first cluster
                // on that file system; the three flags never overlap, because the detected format
                // matches at most one of them.
                bool hasFAT32Clusters = group.Any(f => f.FirstCluster != 0 && isFAT32);
                bool hasExFATClusters = group.Any(f => f.FirstCluster != 0 && isExFAT);
                bool hasFAT1216Clusters = group.Any(f => f.FirstCluster != 0 && isFAT1216);

                FAT32Parser fat32Parser = null;
                ExFATParser exfatParser = null;
                FAT1216Parser fat1216Parser = null;

                if (hasFAT32Clusters && !string.IsNullOrEmpty(driveLetter))
                {
                    fat32Parser = new FAT32Parser();
                    // The parsers take the bare letter, so both "D:\" and "D:" become "D".
                    if (!fat32Parser.Open(driveLetter.TrimEnd('\\').TrimEnd(':')))
                    {
                        fat32Parser.Dispose();
                        fat32Parser = null;
                        // Each cluster-backed FAT32 file in the group is recorded as failed and
                        // reported before the per-file loop starts.
                        foreach (var f in group.Where(f => f.FirstCluster != 0 && isFAT32))
                        {
                            failed++;
                            processed++;
                            result.FailedFiles.Add(new FailedRecovery { FileName = f.Name, Reason = "Cannot open FAT32 drive. Run as Administrator." });
                            ReportProgress(progress, recovered, failed, total, f.Name, "Failed", processed, result);
                        }
                    }
                }

                if (hasExFATClusters && !string.IsNullOrEmpty(driveLetter))
                {
                    exfatParser = new ExFATParser();
                    if (!exfatParser.Open(driveLetter.TrimEnd('\\').TrimEnd(':')))
                    {
                        // When exFAT or FAT12/16 fails to open, the parser is simply dropped, and
                        // those files fall through to the later branches of the per-file loop.
                        exfatParser.Dispose();
                        exfatParser = null;
                    }
                }

                if (hasFAT1216Clusters && !string.IsNullOrEmpty(driveLetter))
                {
                    fat1216Parser = new FAT1216Parser();
                    if (!fat1216Parser.Open(driveLetter.TrimEnd('\\').TrimEnd(':')))
                    {
                        fat1216Parser.Dispose();
                        fat1216Parser = null;
                    }
                }

                // The finally block disposes whichever parsers were opened, including when
                // cancellation returns from inside the loop.
                try
                {
                    foreach (var file in group)
                    {
                        // Counted before the cancellation check, so the file being cancelled is
                        // already included in processed.
                        processed++;

                        if (ct.IsCancellationRequested)
                        {
                            // Returns at once, before RecoveredCount and FailedCount are copied
                            // into the result.
                            result.Message = "Recovery cancelled by user";
                            result.Success = false;
                            return result;
                        }

                        string safeName = SanitizeFileName(file.Name);
                        string destPath = Path.Combine(destinationFolder, safeName);

                        // Deduplicate filenames
                        if (File.Exists(destPath))
                        {
                            string nameNoExt = Path.GetFileNameWithoutExtension(safeName);
                            string ext = Path.GetExtension(safeName);
                            int counter = 1;
                            do { destPath = Path.Combine(destinationFolder, nameNoExt + "_" + counter + ext); counter++; }
                            while (File.Exists(destPath));
                        }

                        string statusMessage = "";
                        byte[] recovered_bytes = null;

                        try
                        {
                            // Only the first matching branch runs. A raw read needs a positive
                            // cluster, an opened parser and a matching detected format. Marker
                            // paths and existing files come after these.
                            if (file.FirstCluster > 0 && fat32Parser != null && isFAT32)
                            {
                                statusMessage = "Reading FAT32 raw clusters…";
                                ReportProgress(progress, recovered, failed, total, file.Name, statusMessage, processed, result);
                                recovered_bytes = fat32Parser.RecoverFile(file.FirstCluster, (uint)file.Size);

                                // A null or empty raw read falls back to copying SourcePath, if
                                // that file still exists.
                                if ((recovered_bytes == null || recovered_bytes.Length == 0) && file.SourcePath != null && File.Exists(file.SourcePath))
                                {
                                    statusMessage = "FAT32 failed — copying file directly…";
                                    recovered_bytes = File.ReadAllBytes(file.SourcePath);
                                }
                            }
                            else if (file.FirstCluster > 0 && exfatParser != null && isExFAT)
                            {
                                statusMessage = "Reading exFAT raw clusters…";
                                ReportProgress(progress, recovered, failed, total, file.Name, statusMessage, processed, result);
                                recovered_bytes = exfatParser.RecoverFile(file.FirstCluster, file.Size);

                                if ((recovered_bytes == null || recovered_bytes.Length == 0) && file.SourcePath != null && File.Exists(file.SourcePath))
                                {
                                    statusMessage = "exFAT cluster read failed — copying file directly…";
                                    recovered_bytes = File.ReadAllBytes(file.SourcePath);
                                }
                            }
                            else if (file.FirstCluster > 0 && fat1216Parser != null && isFAT1216)
                            {
                                statusMessage = "Reading " + fs + " raw clusters…";
                                ReportProgress(progress, recovered, failed, total, file.Name, statusMessage, processed, result);
                                recovered_bytes = fat1216Parser.RecoverFile(file.FirstCluster, (uint)file.Size);

                                if ((recovered_bytes == null || recovered_bytes.Length == 0) && file.SourcePath != null && File.Exists(file.SourcePath))
                                {
                                    statusMessage = fs + " cluster read failed — copying file directly…";
                                    recovered_bytes = File.ReadAllBytes(file.SourcePath);
                                }
                            }
                            else if (file.SourcePath != null && file.SourcePath.StartsWith("[NTFS $MFT:"))
                            {
                                statusMessage = "Reading NTFS data runs…";
                                ReportProgress(progress, recovered, failed, total, file.Name, statusMessage, processed, result);
                                // The file's own drive letter takes precedence over the group key,
                                // and it is reduced to a bare letter as in the parser calls above.
                                recovered_bytes = NTFSParser.RecoverNTFSFile(
                                    (file.DriveLetter ?? driveLetter).TrimEnd('\\').TrimEnd(':'),
                                    file.SourcePath,
                                    file.Size);
                            }
                            else if (file.SourcePath != null && File.Exists(file.SourcePath))
                            {
                                statusMessage = "Copying existing file…";
                                ReportProgress(progress, recovered, failed, total, file.Name, statusMessage, processed, result);
                                recovered_bytes = File.ReadAllBytes(file.SourcePath);
                            }
                            else if (file.SourcePath != null && file.SourcePath.StartsWith("[CARVED:"))
                            {
                                statusMessage = "Extracting carved file from raw sectors…";
                                ReportProgress(progress, recovered, failed, total, file.Name, statusMessage, processed, result);
                                recovered_bytes = RecoverCarvedFile(file);
                            }

                            // Only non-empty data is written and counted as recovered; when every
                            // route yields null or empty data, the file fails with a generic
                            // reason.
                            if (recovered_bytes != null && recovered_bytes.Length > 0)
                            {
                                File.WriteAllBytes(destPath, recovered_bytes);
                                recovered++;
                                statusMessage = "Recovered successfully";
                            }
                            else
                            {
                                failed++;
                                string reason = "Could not read file data (may be overwritten or corrupted)";
                                result.FailedFiles.Add(new FailedRecovery { FileName = file.Name, Reason = reason });
                                statusMessage = "Failed — " + reason;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            result.Message = "Recovery cancelled by user";
                            result.Success = false;
                            return result;
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            result.FailedFiles.Add(new FailedRecovery { FileName = file.Name, Reason = ex.Message });
                            statusMessage = "Failed — " + ex.Message;
                        }

                        // Yields for 1 ms between files and observes the token.
                        await Task.Delay(1, ct);
                        // The last report for each file carries the outcome message and the
                        // updated counts.
                        ReportProgress(progress, recovered, failed, total, file.Name, statusMessage, processed, result);
                    }
                }
                finally
                {
                    fat32Parser?.Dispose();
                    exfatParser?.Dispose();
                    fat1216Parser?.Dispose();
                }
            }

            // Success means no failures at all: 4 recovered and 1 failed gives Success false and
            // the partial message.
            result.Success = failed == 0;
            result.RecoveredCount = recovered;
            result.FailedCount = failed;
            result.Message = result.Success
                ? $"Successfully recovered {recovered} files to {destinationFolder}"
                : $"Recovered {recovered} files, {failed} failed. Check log for details.";

            return result;
        }

        // ── Carved file recovery ──────────────────────────────────────────────
        private byte[] RecoverCarvedFile(RecoverableFile file)
        {
            try
            {
                // Expects a path such as "[CARVED:E:1048576]". The text between the first
                // character and the first ']' is split on ':'. That gives drive "E" and offset
                // 1048576, which are read from \\.\E:.
                string source = file.SourcePath ?? "";
                int closeBracket = source.IndexOf(']');
                if (closeBracket < 0) return null;
                string[] parts = source.Substring(1, closeBracket - 1).Split(':');
                // Too few fields or a non-numeric offset gives null, and the caller records that
                // as a failure.
                if (parts.Length < 3) return null;
                string carvedDrive = parts[1].Trim();
                if (!long.TryParse(parts[2].Trim(), out long offset)) return null;
                return SignatureCarver.ExtractCarvedBytes(@"\\.\" + carvedDrive + ":", offset, file.Size);
            }
            catch { return null; }
        }

        // ── File system detection ─────────────────────────────────────────────
        private static string DetectFileSystem(string driveLetter)
        {
            // An empty letter, or any exception while querying the drive, gives "Unknown", which
            // matches none of the FAT checks.
            if (string.IsNullOrEmpty(driveLetter)) return "Unknown";
            try
            {
                var di = new DriveInfo(driveLetter.TrimEnd('\\').TrimEnd(':') + ":\\");
                return di.DriveFormat ?? "Unknown";
            }
            catch { return "Unknown"; }
        }

        // ── Progress reporting ────────────────────────────────────────────────
        private void ReportProgress(
            IProgress<RecoveryProgress> progress,
            int recovered, int failed, int total,
            string currentFile, string status, int processed,
            RecoveryResult result = null)
        {
            // An integer percentage of the files started: 3 of 7 gives 42, and a total of zero
            // gives 0.
            int percent = total > 0 ? (processed * 100 / total) : 0;
            // When the progress sink is null, nothing is reported.
            progress?.Report(new RecoveryProgress
            {
                Percent           = percent,
                PercentComplete   = percent,
                Status            = status,
                CurrentFile       = currentFile ?? "",
                CurrentFileIndex  = processed,
                TotalFiles        = total,
                RecoveredCount    = recovered,
                FailedCount       = failed,
                TotalCount        = total
            });
        }

        // ── Utility ───────────────────────────────────────────────────────────
        private static string SanitizeFileName(string name)
        {
            // A null or empty name becomes "unnamed_file".
            if (string.IsNullOrEmpty(name)) return "unnamed_file";
            var invalid = Path.GetInvalidFileNameChars();
            foreach (char c in invalid) name = name.Replace(c, '_');
            // This explicit set of characters is replaced whatever the platform's invalid list
            // contains, and then surrounding whitespace is trimmed.
            name = name.Replace(":", "_").Replace(";", "_").Replace("?", "_")
                       .Replace("*", "_").Replace("\"", "_").Replace("<", "_")
                       .Replace(">", "_").Replace("|", "_").Trim();
            // The cut at 200 characters includes the extension, so a very long name can lose it.
            if (name.Length > 200) name = name.Substring(0, 200);
            return name;
        }

        // ── Preview (delegates to the matching parser for cluster-based files) ─
        public byte[] PreviewDeletedFile(string driveLetter, uint firstCluster, uint fileSize, int maxBytes = 8192)
        {
            // Anything not detected as exFAT or FAT12/16, including "Unknown", is read with the
            // FAT32 parser.
            string fs = DetectFileSystem(driveLetter);

            if (fs.Equals("exFAT", StringComparison.OrdinalIgnoreCase))
            {
                // Each call opens a new parser and passes the drive letter as given; the using
                // block disposes the parser even after the return inside it.
                using (var parser = new ExFATParser())
                    if (parser.Open(driveLetter))
                        return parser.PreviewFile(firstCluster, fileSize, maxBytes);
                return null;
            }

            if (fs.Equals("FAT16", StringComparison.OrdinalIgnoreCase)
                || fs.Equals("FAT12", StringComparison.OrdinalIgnoreCase)
                || fs.Equals("FAT", StringComparison.OrdinalIgnoreCase))
            {
                using (var parser = new FAT1216Parser())
                    if (parser.Open(driveLetter))
                        return parser.RecoverFile(firstCluster, (uint)Math.Min((long)fileSize, maxBytes));
                return null;
            }

            // Default: FAT32
            using (var parser = new FAT32Parser())
                if (parser.Open(driveLetter))
                    return parser.PreviewFile(firstCluster, fileSize, maxBytes);
            return null;
        }
    }

    // ── Data transfer objects ─────────────────────────────────────────────────

    /// <summary>A file ready to be recovered — carries all info needed for byte-level recovery.</summary>
    public class RecoverableFile
    {
        /// <summary>
        /// Name is sanitized before it becomes the output file name. SourcePath holds either a real
        /// path or a bracketed marker such as "[NTFS $MFT:" or "[CARVED:".
        /// </summary>
        public string Name        { get; set; }
        public string SourcePath  { get; set; }
        /// <summary>
        /// Passed to the raw readers as the byte count; the FAT parsers receive it narrowed to
        /// uint.
        /// </summary>
        public long   Size        { get; set; }
        public string MediaType   { get; set; }
        public bool   IsSelected  { get; set; }

        /// <summary>FAT32 / exFAT starting cluster. 0 if unknown / driver-level.</summary>
        public uint   FirstCluster { get; set; }
        /// <summary>Drive letter, e.g. "D:\\". Required for raw cluster reads.</summary>
        public string DriveLetter  { get; set; }
        /// <summary>"FAT32", "exFAT", etc.</summary>
        public string FileSystem   { get; set; }
    }

    /// <summary>
    /// RecoverFilesAsync fills in the counts only when the run completes; its early returns leave
    /// them at zero.
    /// </summary>
    public class RecoveryResult
    {
        public bool         Success        { get; set; }
        public int          RecoveredCount { get; set; }
        public int          FailedCount    { get; set; }
        public string       Message        { get; set; }
        /// <summary>
        /// One entry per failed file, in the order the files were processed.
        /// </summary>
        public List<FailedRecovery> FailedFiles { get; set; } = new List<FailedRecovery>();
    }

    public class FailedRecovery
    {
        public string FileName { get; set; }
        public string Reason   { get; set; }
    }

    /// <summary>
    /// Percent and PercentComplete hold the same value, as do TotalFiles and TotalCount.
    /// </summary>
    public class RecoveryProgress
    {
        public int    Percent          { get; set; }
        public int    PercentComplete  { get; set; }
        public string Status           { get; set; }
        public string CurrentFile      { get; set; }
        public int    CurrentFileIndex { get; set; }
        public int    TotalFiles       { get; set; }
        public int    RecoveredCount   { get; set; }
        public int    FailedCount      { get; set; }
        public int    TotalCount       { get; set; }
    }
}
