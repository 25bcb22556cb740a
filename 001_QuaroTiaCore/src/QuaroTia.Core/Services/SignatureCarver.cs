/*
 * Finds files on a Windows volume by reading its raw device in order and matching known header
 * bytes at every 512-byte boundary. CarveVolumeReadOnly only lists hits, sizing each from a footer
 * search or a fixed 1 MB figure. CarveVolume copies each hit into a folder on another drive and
 * reports the saved length. ExtractCarvedBytes rereads a byte range for preview. Both scans share
 * the signature table, the RIFF subtype checks, the FileFound event and the progress reports. Each
 * scan moves its one handle's file pointer inside the per-chunk loop, so the outer loop reseeks to
 * its own position before every chunk read.
 */
using QuaroTia.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaroTia.Core.Services
{
    /// <summary>
    /// Scans a drive's raw sectors for known file signatures (JPEG, PNG, MP4, etc.)
    /// </summary>
    public class SignatureCarver
    {
        #region Win32 Native Methods

        private const uint GENERIC_READ = 0x80000000;
        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint OPEN_EXISTING = 3;
        /// <summary>
        /// Unbuffered access bypasses the system cache, and Windows then requires offsets and read
        /// lengths in whole sectors, which is why every read here is sector-aligned.
        /// </summary>
        private const uint FILE_FLAG_NO_BUFFERING = 0x20000000;
        private const uint FILE_FLAG_SEQUENTIAL_SCAN = 0x08000000;
        /// <summary>
        /// The value CreateFile returns on failure; every open is checked against it.
        /// </summary>
        private static readonly IntPtr INVALID = new IntPtr(-1);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSec, uint dwCreation, uint dwFlags, IntPtr hTemplate);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(IntPtr hFile, byte[] buf, uint nToRead, out uint nRead, IntPtr ov);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(IntPtr hFile, long distance, out long newPointer, uint method);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileSizeEx(IntPtr hFile, out long fileSize);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr h);

        #endregion

        /// <summary>
        /// 131,072 sectors × 512 bytes = 67,108,864 bytes per chunk, the same 64 MB that
        /// CarveVolumeReadOnly spells out literally.
        /// </summary>
        private const int CHUNK_SECTORS = 131072; // 64 MB chunks
        private const int SECTOR_SIZE = 512;

        #region File Signature Database

        /// <summary>
        /// Order matters: at each sector the first matching entry wins and the rest are skipped.
        /// One four-byte header is shared by the WEBP, AVI and WAV entries, so those three rely on
        /// the extra check at +8. Entries with HeaderOffset 4 are matched four bytes into the
        /// sector. Footer null means there is no end marker, and MaxSize caps the copy length in
        /// bytes.
        /// </summary>
        private static readonly List<CarveSig> Signatures = new List<CarveSig>
        {
            new CarveSig { Extension="JPG",  MediaType="Photo",  Header=new byte[]{0xFF,0xD8,0xFF,0xE0},                         Footer=new byte[]{0xFF,0xD9},             MaxSize=50*1024*1024 },
            new CarveSig { Extension="JPG",  MediaType="Photo",  Header=new byte[]{0xFF,0xD8,0xFF,0xE1},                         Footer=new byte[]{0xFF,0xD9},             MaxSize=50*1024*1024 },
            new CarveSig { Extension="JPG",  MediaType="Photo",  Header=new byte[]{0xFF,0xD8,0xFF,0xE2},                         Footer=new byte[]{0xFF,0xD9},             MaxSize=50*1024*1024 },
            new CarveSig { Extension="JPG",  MediaType="Photo",  Header=new byte[]{0xFF,0xD8,0xFF,0xDB},                         Footer=new byte[]{0xFF,0xD9},             MaxSize=50*1024*1024 },
            new CarveSig { Extension="PNG",  MediaType="Photo",  Header=new byte[]{0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A},    Footer=new byte[]{0x49,0x45,0x4E,0x44,0xAE,0x42,0x60,0x82},MaxSize=30*1024*1024 },
            new CarveSig { Extension="GIF",  MediaType="Photo",  Header=new byte[]{0x47,0x49,0x46,0x38,0x39,0x61},              Footer=new byte[]{0x00,0x3B},             MaxSize=10*1024*1024 },
            new CarveSig { Extension="GIF",  MediaType="Photo",  Header=new byte[]{0x47,0x49,0x46,0x38,0x37,0x61},              Footer=new byte[]{0x00,0x3B},             MaxSize=10*1024*1024 },
            new CarveSig { Extension="BMP",  MediaType="Photo",  Header=new byte[]{0x42,0x4D},                                   Footer=null,  MaxSize=50*1024*1024 },
            new CarveSig { Extension="TIFF", MediaType="Photo",  Header=new byte[]{0x49,0x49,0x2A,0x00},                         Footer=null,  MaxSize=100*1024*1024 },
            new CarveSig { Extension="TIFF", MediaType="Photo",  Header=new byte[]{0x4D,0x4D,0x00,0x2A},                         Footer=null,  MaxSize=100*1024*1024 },
            new CarveSig { Extension="WEBP", MediaType="Photo",  Header=new byte[]{0x52,0x49,0x46,0x46},                         Footer=null,  MaxSize=30*1024*1024 },
            new CarveSig { Extension="HEIC", MediaType="Photo",  Header=new byte[]{0x66,0x74,0x79,0x70,0x68,0x65,0x69,0x63}, HeaderOffset=4, Footer=null, MaxSize=50*1024*1024 },
            new CarveSig { Extension="HEIF", MediaType="Photo",  Header=new byte[]{0x66,0x74,0x79,0x70,0x6D,0x69,0x66,0x31}, HeaderOffset=4, Footer=null, MaxSize=50*1024*1024 },
            new CarveSig { Extension="MP4",  MediaType="Video",  Header=new byte[]{0x66,0x74,0x79,0x70,0x6D,0x70,0x34},          HeaderOffset=4, Footer=null, MaxSize=4L*1024*1024*1024 },
            new CarveSig { Extension="MP4",  MediaType="Video",  Header=new byte[]{0x66,0x74,0x79,0x70,0x69,0x73,0x6F,0x6D},    HeaderOffset=4, Footer=null, MaxSize=4L*1024*1024*1024 },
            new CarveSig { Extension="MP4",  MediaType="Video",  Header=new byte[]{0x66,0x74,0x79,0x70,0x4D,0x53,0x4E,0x56},    HeaderOffset=4, Footer=null, MaxSize=4L*1024*1024*1024 },
            new CarveSig { Extension="MOV",  MediaType="Video",  Header=new byte[]{0x66,0x74,0x79,0x70,0x71,0x74,0x20,0x20},    HeaderOffset=4, Footer=null, MaxSize=4L*1024*1024*1024 },
            new CarveSig { Extension="AVI",  MediaType="Video",  Header=new byte[]{0x52,0x49,0x46,0x46},                         Footer=null,  MaxSize=2L*1024*1024*1024 },
            new CarveSig { Extension="MKV",  MediaType="Video",  Header=new byte[]{0x1A,0x45,0xDF,0xA3},                         Footer=null,  MaxSize=4L*1024*1024*1024 },
            new CarveSig { Extension="MP3",  MediaType="Audio",  Header=new byte[]{0x49,0x44,0x33},                               Footer=null,  MaxSize=100*1024*1024 },
            new CarveSig { Extension="MP3",  MediaType="Audio",  Header=new byte[]{0xFF,0xFB},                                    Footer=null,  MaxSize=100*1024*1024 },
            new CarveSig { Extension="WAV",  MediaType="Audio",  Header=new byte[]{0x52,0x49,0x46,0x46},                          Footer=null,  MaxSize=100*1024*1024 },
            new CarveSig { Extension="FLAC", MediaType="Audio",  Header=new byte[]{0x66,0x4C,0x61,0x43},                          Footer=null,  MaxSize=100*1024*1024 },
            new CarveSig { Extension="OGG",  MediaType="Audio",  Header=new byte[]{0x4F,0x67,0x67,0x53},                          Footer=null,  MaxSize=100*1024*1024 },
            new CarveSig { Extension="AAC",  MediaType="Audio",  Header=new byte[]{0xFF,0xF1},                                    Footer=null,  MaxSize=100*1024*1024 },
        };

        #endregion

        /// <summary>
        /// Raised synchronously on the scanning thread for each accepted hit, right after it is
        /// added to the list, so handlers run between sector checks.
        /// </summary>
        public event Action<ScanResult> FileFound;

        #region Public API

        /// <summary>
        /// Scan the volume for carvable file signatures using READ-ONLY GENERIC_READ access.
        /// Never writes to the source drive.
        /// </summary>
        public List<ScanResult> CarveVolumeReadOnly(
            string driveLetter,
            IProgress<ScanProgressInfo> progress,
            System.Threading.CancellationToken ct)
        {
            // Returned empty when the device cannot be opened or reports zero size; failure is not
            // signalled any other way.
            var found = new List<ScanResult>();

            // Physical disk path
            string devicePath = @"\\.\" + driveLetter.TrimEnd(new[] { '\\' }).TrimEnd(':') + ":";

            // Opens read-only, but shares read and write so the volume can still be opened while
            // other processes use it.
            IntPtr hDisk = CreateFile(
                devicePath,
                GENERIC_READ,
                FILE_SHARE_READ | FILE_SHARE_WRITE,
                IntPtr.Zero,
                OPEN_EXISTING,
                FILE_FLAG_NO_BUFFERING | FILE_FLAG_SEQUENTIAL_SCAN,
                IntPtr.Zero);

            if (hDisk == INVALID)
                return found;

            try
            {
                long totalSize = 0;
                // The success flag is not checked; if the query fails, totalSize stays 0 and the
                // next line returns the empty list.
                GetFileSizeEx(hDisk, out totalSize);
                if (totalSize == 0) return found;

                int chunkSize = 64 * 1024 * 1024; // 64MB buffer
                byte[] buffer = new byte[chunkSize];

                long totalRead = 0;
                int fileCounter = 0;

                while (totalRead < totalSize && !ct.IsCancellationRequested)
                {
                    // Reseek is required because EstimateSize moves the same handle's pointer for
                    // each hit.
                    SetFilePointerEx(hDisk, totalRead, out _, 0);

                    // Always read full chunkSize (UnbufferedIO requires multiples of 512)
                    ReadFile(hDisk, buffer, (uint)buffer.Length, out uint bytesRead, IntPtr.Zero);
                    if (bytesRead == 0) break;

                    // Whole sectors only. A short final read of, say, 1,000 bytes gives 1 sector,
                    // and the trailing 488 bytes are not checked.
                    int sectorsInChunk = (int)(bytesRead / SECTOR_SIZE);

                    // Only sector starts are candidates, so a header that does not begin on a
                    // 512-byte boundary is never seen.
                    for (int i = 0; i < sectorsInChunk * SECTOR_SIZE; i += SECTOR_SIZE)
                    {
                        if (ct.IsCancellationRequested) break;

                        // Standard File Signatures
                        foreach (var sig in Signatures)
                        {
                            // With HeaderOffset 4, a sector at i = 1,024 is compared from byte
                            // 1,028. MatchesAt rejects any pattern running past the buffer end
                            // instead of throwing.
                            int startPos = i + sig.HeaderOffset;
                            if (MatchesAt(buffer, startPos, sig.Header))
                            {
                                // RIFF-based formats: verify subtype at +8
                                if (sig.Extension == "AVI" && !MatchesAt(buffer, i + 8, new byte[] { 0x41, 0x56, 0x49, 0x20 })) continue;
                                if (sig.Extension == "WAV" && !MatchesAt(buffer, i + 8, new byte[] { 0x57, 0x41, 0x56, 0x45 })) continue;
                                if (sig.Extension == "WEBP" && !MatchesAt(buffer, i + 8, new byte[] { 0x57, 0x45, 0x42, 0x50 })) continue;

                                // Absolute byte offset on the volume: chunk start plus position
                                // within the chunk.
                                long fileOffset = totalRead + i;

                                // Counted before the size check, so dropped hits still use up a
                                // number and names can skip values.
                                fileCounter++;

                                // Each footerless entry gets 1,048,576 here, since each such
                                // MaxSize is at least 10 MB. Footer entries get the footer
                                // distance or up to 1 MB.
                                long estimatedSize = EstimateSize(hDisk, fileOffset, sig, ct);
                                // Drops tiny hits, such as a footer found within the first few
                                // bytes or a failed read that yields 0.
                                if (estimatedSize < 256) continue;

                                // FullPath encodes drive and offset, e.g. "[CARVED:D:1048576]";
                                // DriveLetter keeps only the upper-cased first character.
                                var result = new ScanResult
                                {
                                    Name = $"CARVED_{fileCounter:D6}.{sig.Extension.ToLower()}",
                                    Type = sig.MediaType,
                                    Size = estimatedSize,
                                    FullPath = $"[CARVED:{driveLetter.TrimEnd(new[] { '\\' }).TrimEnd(':')}:{fileOffset}]",
                                    LastModified = DateTime.Now,
                                    IsDeleted = true,
                                    IsCarved = true,
                                    IsDirectory = false,
                                    Status = "Deleted - Recoverable (Carved)",
                                    IntegrityScore = 75,
                                    SectorOffset = fileOffset,
                                    FileSystem = "Raw",
                                    DriveLetter = driveLetter.TrimEnd(new[] { '\\' }).TrimEnd(':').Substring(0, 1).ToUpperInvariant()
                                };
                                found.Add(result);
                                FileFound?.Invoke(result);

                                // Throttled to every tenth hit. The percent uses totalRead, which
                                // is still the start of the current chunk.
                                if (found.Count % 10 == 0)
                                {
                                    int pct = (int)Math.Min(99L, totalRead * 99L / totalSize);
                                    Report(progress, pct, $"Carving… {found.Count} files found", result.Name, found.Count);
                                }
                                // One file per sector: after a hit the remaining signatures are
                                // not tried.
                                break;
                            }
                        }
                    }

                    // On cancellation the loop exits without counting this chunk; the list found
                    // so far is returned and the final 100% report below still runs.
                    if (ct.IsCancellationRequested) break;

                    totalRead += bytesRead;
                    // Capped at 99 so that only the completion report shows 100. For example, 50
                    // GB of 100 GB → 50 × 99 / 100 = 49.
                    int percent = (int)Math.Min(99L, totalRead * 99L / totalSize);
                    Report(progress, percent, $"Carving… {totalRead / (1024.0 * 1024 * 1024):F1} GB scanned",
                        null, found.Count);
                }

                Report(progress, 100, $"Carving complete — {found.Count} files", null, found.Count);
            }
            finally
            {
                // Runs on early returns and exceptions alike, so the handle is released in every
                // path past the open.
                CloseHandle(hDisk);
            }
            return found;
        }

        /// <summary>
        /// Extract raw file bytes from the physical volume on-demand for preview.
        /// Returns a byte[] that can be written to temp file and previewed, or null on failure.
        /// This does NOT write to source drive — it only reads.
        /// </summary>
        public static byte[] ExtractCarvedBytes(string volumePath, long sectorOffset, long fileSize)
        {
            // Rejects missing path, negative offset or non-positive size with null before touching
            // the device.
            if (string.IsNullOrEmpty(volumePath) || sectorOffset < 0 || fileSize <= 0)
                return null;

            // The path is used as given, so callers must pass a device path such as the "\\.\D:"
            // form built by the scan methods.
            IntPtr hVol = CreateFile(volumePath, GENERIC_READ,
                FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero,
                OPEN_EXISTING,
                FILE_FLAG_NO_BUFFERING | FILE_FLAG_SEQUENTIAL_SCAN,
                IntPtr.Zero);

            if (hVol == INVALID) return null;

            try
            {
                // Sector-align the offset
                long alignedOffset = (sectorOffset / SECTOR_SIZE) * SECTOR_SIZE;
                // Bytes to skip in the first read. For example, offset 1,000 → aligned 512, lead
                // 488.
                uint lead = (uint)(sectorOffset - alignedOffset);

                // Requests larger than 500 MB are silently cut to 500 MB.
                long safeSize = Math.Min(fileSize, 500L * 1024 * 1024); // Max 500MB extraction
                
                SetFilePointerEx(hVol, alignedOffset, out _, 0);

                using (var result = new MemoryStream())
                {
                    byte[] buf = new byte[512 * 1024]; // 512 KB
                    long totalRead = 0;
                    bool firstRead = true;

                    while (totalRead < safeSize)
                    {
                        // The first read adds lead so that, after skipping it, the requested bytes
                        // are still covered. With size 1,000 and lead 488, readTo = 1,488, rounded
                        // up below to 1,536.
                        long readTo = Math.Min(buf.Length, safeSize - totalRead + (firstRead ? lead : 0));
                        // Unbuffered reads must be whole sectors
                        readTo = Math.Min(buf.Length, (readTo + SECTOR_SIZE - 1) / SECTOR_SIZE * SECTOR_SIZE);
                        // A failed or empty read ends the loop, and whatever was already collected
                        // is still returned.
                        if (!ReadFile(hVol, buf, (uint)readTo, out uint bytesRead, IntPtr.Zero) || bytesRead == 0)
                            break;

                        int startIdx = firstRead ? (int)lead : 0;
                        // Trims to what is still wanted. In the example above, 1,536 − 488 = 1,048
                        // is clamped to 1,000.
                        int count = (int)Math.Min((long)bytesRead - startIdx, safeSize - totalRead);
                        if (count <= 0) break;

                        result.Write(buf, startIdx, count);
                        totalRead += count;
                        firstRead = false;
                    }

                    // Null rather than an empty array when nothing was read.
                    return result.Length > 0 ? result.ToArray() : null;
                }
            }
            catch { return null; }
            finally { CloseHandle(hVol); }
        }

        #endregion

        #region Core Scanning Engine

        public void CarveVolume(string driveLetter, string destinationFolder, IProgress<ScanProgressInfo> progress, System.Threading.CancellationToken ct)
        {
            // Safety: reject if dest == source
            string srcRoot = System.IO.Path.GetPathRoot(driveLetter + "\\")?.ToUpperInvariant() ?? "";
            string destRoot = System.IO.Path.GetPathRoot(destinationFolder)?.ToUpperInvariant() ?? "";
            if (srcRoot == destRoot)
                throw new System.InvalidOperationException(
                    $"Cannot write carved files to the source drive ({srcRoot}). Choose a destination on a different drive.");

            string devicePath = @"\\.\" + driveLetter.TrimEnd(new[] { '\\' }).TrimEnd(':') + ":";
            IntPtr hDisk = CreateFile(devicePath, GENERIC_READ,
                FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero,
                OPEN_EXISTING, FILE_FLAG_NO_BUFFERING | FILE_FLAG_SEQUENTIAL_SCAN, IntPtr.Zero);
            // Open failure returns silently; no event or progress report is raised.
            if (hDisk == INVALID) return;

            // Used only for counts in progress reports; results reach callers solely through
            // FileFound.
            var found = new List<ScanResult>();
            int fileCounter = 0;

            try
            {
                long totalSize = 0;
                GetFileSizeEx(hDisk, out totalSize);
                if (totalSize == 0) return;

                int chunkSize = CHUNK_SECTORS * SECTOR_SIZE;
                byte[] buffer = new byte[chunkSize];
                long totalRead = 0;

                while (totalRead < totalSize && !ct.IsCancellationRequested)
                {
                    // Reseek is required because CarveAndSave reads onward from each hit with the
                    // same handle.
                    SetFilePointerEx(hDisk, totalRead, out _, 0);
                    ReadFile(hDisk, buffer, (uint)chunkSize, out uint bytesRead, IntPtr.Zero);
                    if (bytesRead == 0) break;

                    int sectorsInChunk = (int)bytesRead / SECTOR_SIZE;

                    for (int sector = 0; sector < sectorsInChunk * SECTOR_SIZE; sector += SECTOR_SIZE)
                    {
                        if (ct.IsCancellationRequested) break;

                        foreach (var sig in Signatures)
                        {
                            int pos = sector + sig.HeaderOffset;
                            if (MatchesAt(buffer, pos, sig.Header))
                            {
                                // For RIFF-based formats, verify subtype at offset +8
                                // AVI = "AVI ", WAV = "WAVE", WEBP = "WEBP"
                                // Without this check, EVERY RIFF container gets misidentified as AVI
                                if (sig.Extension == "AVI" && !MatchesAt(buffer, sector + 8, new byte[] { 0x41, 0x56, 0x49, 0x20 })) continue; // "AVI "
                                if (sig.Extension == "WAV" && !MatchesAt(buffer, sector + 8, new byte[] { 0x57, 0x41, 0x56, 0x45 })) continue; // "WAVE"
                                if (sig.Extension == "WEBP" && !MatchesAt(buffer, sector + 8, new byte[] { 0x57, 0x45, 0x42, 0x50 })) continue; // "WEBP"

                                long startByte = totalRead + sector;
                                // Pre-increment consumes a number even when saving fails, so names
                                // can skip values.
                                string saved = CarveAndSave(hDisk, startByte, sig, destinationFolder, ++fileCounter, ct);
                                // A failed or too-small save leaves the signature loop, so no
                                // other table entry is tried for this sector.
                                if (saved == null) break;

                                // Size is taken from the file actually written, not from an
                                // estimate.
                                long savedLength = new System.IO.FileInfo(saved).Length;
                                var result = new ScanResult
                                {
                                    Name = System.IO.Path.GetFileName(saved),
                                    Type = sig.MediaType,
                                    Size = savedLength,
                                    FullPath = saved,
                                    LastModified = DateTime.Now,
                                    IsDeleted = true,
                                    IsCarved = true,
                                    IsDirectory = false,
                                    Status = "Deleted - Recoverable (Carved)",
                                    IntegrityScore = 80,
                                    SectorOffset = startByte,
                                    FileSystem = "Raw",
                                };
                                found.Add(result);
                                FileFound?.Invoke(result); // live stream to UI

                                // Throttled to every fifth hit, again using the chunk start for
                                // the percent.
                                if (found.Count % 5 == 0)
                                {
                                    int per = (int)Math.Min(99L, totalRead * 99L / totalSize);
                                    Report(progress, per, $"Carving… {found.Count} files found", result.Name, found.Count);
                                }
                                break;
                            }
                        }
                    }

                    if (ct.IsCancellationRequested) break;

                    totalRead += bytesRead;
                    int percent = (int)Math.Min(99L, totalRead * 99L / totalSize);
                    Report(progress, percent, $"Carving… {totalRead / (1024.0 * 1024 * 1024):F1} GB scanned",
                        null, found.Count);
                }

                // Sent even after cancellation, with the count of files saved so far.
                Report(progress, 100, $"Carving complete — {found.Count} files", null, found.Count);
            }
            finally { CloseHandle(hDisk); }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Returns a length in bytes from the sector-aligned start. The hit offsets passed in
        /// already sit on sector starts, so for these callers it is the length from the header.
        /// </summary>
        private long EstimateSize(IntPtr hDisk, long startByte, CarveSig sig, System.Threading.CancellationToken ct)
        {
            // Every footerless table entry has MaxSize of 10 MB or more, so this always yields
            // 1,048,576.
            if (sig.Footer == null)
                return Math.Min(sig.MaxSize, 1048576);
            
            // For JPG (50 MB), PNG (30 MB) and GIF (10 MB) the limit is 1,048,576, i.e. at most 16
            // windows of 64 KB.
            long searchLimit = Math.Min(sig.MaxSize, 1048576); // Search first 1MB max for footer
            
            const int windowSize = 65536; // 64KB windows
            byte[] win = new byte[windowSize];
            long scanned = 0;

            // Rounds down to a sector start so the unbuffered seek is legal.
            long alignedPos = (startByte / SECTOR_SIZE) * SECTOR_SIZE;
            SetFilePointerEx(hDisk, alignedPos, out _, 0);

            while (scanned < searchLimit && !ct.IsCancellationRequested)
            {
                // Windows are read back to back from the seek position; the read's success flag is
                // not consulted, only bytesRead.
                ReadFile(hDisk, win, (uint)windowSize, out uint bytesRead, IntPtr.Zero);
                if (bytesRead == 0) break;

                // Each window is searched on its own, so a footer whose bytes span two windows is
                // not matched there.
                int fooPos = FindBytes(win, 0, (int)bytesRead, sig.Footer);
                // A footer at index 1,000 of the second window gives 65,536 + 1,000 + 2 = 66,538
                // for a 2-byte footer.
                if (fooPos >= 0) return scanned + fooPos + sig.Footer.Length;

                scanned += bytesRead;
            }
            // No footer found gives the bytes scanned, normally 1 MB. A first read of 0 gives 0,
            // which the caller's 256-byte rule rejects.
            return Math.Min(sig.MaxSize, scanned);
        }

        private string CarveAndSave(IntPtr hDisk, long startByte, CarveSig sig, string destRoot, int counter, System.Threading.CancellationToken ct)
        {
            try
            {
                // Layout is destination\Carved\<MediaType>s\<Extension>, e.g.
                // "E:\Out\Carved\Photos\JPG". CreateDirectory does nothing if the folder already
                // exists.
                string catDir = System.IO.Path.Combine(destRoot, "Carved", sig.MediaType + "s", sig.Extension);
                System.IO.Directory.CreateDirectory(catDir);

                string fn = $"CARVED_{counter:D6}.{sig.Extension.ToLower()}";
                string dest = System.IO.Path.Combine(catDir, fn);

                long aligned = (startByte / SECTOR_SIZE) * SECTOR_SIZE;
                // Zero for both scan callers, since hits are at sector starts; otherwise it is the
                // number of bytes skipped in the first window.
                int lead = (int)(startByte - aligned);
                const int win = 1048576; // 1 MB

                byte[] buf = new byte[win];
                long written = 0;

                // Positions the shared handle at the hit; this is why CarveVolume reseeks before
                // its next chunk.
                SetFilePointerEx(hDisk, aligned, out _, 0);

                // FileMode.Create replaces any existing file of the same name.
                using (var fs = new System.IO.FileStream(dest, System.IO.FileMode.Create,
                    System.IO.FileAccess.Write, System.IO.FileShare.None, 65536))
                {
                    bool first = true;
                    // Footerless types copy until MaxSize, a zero-length read or cancellation.
                    // Each MaxSize is a whole number of MB, so with no lead the copy stops exactly
                    // at the cap, e.g. up to 4 GB for MP4.
                    while (written < sig.MaxSize && !ct.IsCancellationRequested)
                    {
                        ReadFile(hDisk, buf, (uint)win, out uint bytesRead, IntPtr.Zero);
                        if (bytesRead == 0) break;

                        int start = first ? lead : 0;
                        int count = (int)bytesRead - start;
                        // Stops when the first read is shorter than the lead.
                        if (count <= 0) break;
                        first = false;

                        if (sig.Footer != null)
                        {
                            // Searches only this window's copied span and takes the first
                            // occurrence, which may sit before the real end of the file.
                            int fooPos = FindBytes(buf, start, count, sig.Footer);
                            if (fooPos >= 0)
                            {
                                // Length up to and including the footer. With start 0, footer at
                                // 5,000 and a 2-byte footer, 5,002 bytes are written.
                                int end = fooPos - start + sig.Footer.Length;
                                fs.Write(buf, start, end);
                                written += end;
                                break;
                            }
                        }

                        fs.Write(buf, start, count);
                        written += count;
                    }
                }

                // Outputs under 256 bytes are deleted and reported as null. A cancelled copy of
                // 256 bytes or more is kept as a partial file.
                if (written < 256) { try { System.IO.File.Delete(dest); } catch { } return null; }
                return dest;
            }
            catch { return null; }
        }

        private static bool MatchesAt(byte[] buf, int pos, byte[] pattern)
        {
            // Negative positions and patterns running past the buffer end count as no match
            // instead of throwing.
            if (pos < 0 || pos + pattern.Length > buf.Length) return false;
            for (int i = 0; i < pattern.Length; i++)
                if (buf[pos + i] != pattern[i]) return false;
            return true;
        }

        /// <summary>
        /// Returns the absolute index in haystack, not one relative to start. For example, start
        /// 100 with a hit 20 bytes in returns 120, which is why CarveAndSave subtracts start.
        /// </summary>
        private static int FindBytes(byte[] haystack, int start, int length, byte[] needle)
        {
            // When length is shorter than the needle, end < start, so the loop is skipped and -1
            // is returned.
            int end = start + length - needle.Length;
            for (int i = start; i <= end; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                    if (haystack[i + j] != needle[j]) { match = false; break; }
                if (match) return i;
            }
            return -1;
        }

        private static void Report(IProgress<ScanProgressInfo> p, int pct, string phase, string file, int found)
        {
            // A null progress sink is allowed; the report is then dropped.
            p?.Report(new ScanProgressInfo { Percent = pct, Phase = phase, CurrentFile = file, FilesFound = found });
        }

        #endregion

        /// <summary>
        /// One table entry. HeaderOffset defaults to 0, Footer is null when the format has no end
        /// marker, and MaxSize is the copy cap in bytes.
        /// </summary>
        private class CarveSig
        {
            public string Extension;
            public string MediaType;
            public byte[] Header;
            public int HeaderOffset;
            public byte[] Footer;
            public long MaxSize;
        }
    }
}
