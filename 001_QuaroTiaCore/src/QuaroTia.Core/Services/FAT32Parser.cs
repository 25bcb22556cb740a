/*
 * Opens a FAT32 volume as a raw device through Win32 and reads its boot sector into a BIOS
 * parameter block. It then loads the first FAT into memory and walks directory clusters from the
 * root, collecting entries whose first byte carries the deleted marker. A deleted entry becomes a
 * ScanResult if it has a media extension or is a directory. Each result gets an inferred first
 * cluster and an integrity score, which counts how many of the expected following clusters are
 * free in the cached FAT. Deleted directories are walked recursively. Open must succeed first:
 * FindDeletedFiles, PreviewFile and RecoverFile check _isValid, and every read relies on the
 * handle and geometry that Open sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using QuaroTia.Core.Models;

namespace QuaroTia.Core.Services
{
    /// <summary>
    /// One instance works on one volume. Open fills the geometry fields and the FAT cache, later
    /// calls read through the same handle, and Dispose releases it.
    /// </summary>
    public class FAT32Parser : IDisposable
    {
        // ══════════════════════════════════════════════════════════════════
        // Win32 P/Invoke
        // ══════════════════════════════════════════════════════════════════

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateFile(
            string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition,
            uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Reads from wherever SetFilePointerEx last placed the file pointer. With
        /// FILE_FLAG_NO_BUFFERING, both the position and the length must be sector multiples.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ReadFile(
            IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead,
            out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        /// <summary>
        /// Move method 0 used by ReadRawBytes means the distance is counted from the start of the
        /// volume.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool SetFilePointerEx(
            IntPtr hFile, long liDistanceToMove,
            out long lpNewFilePointer, uint dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        internal const uint GENERIC_READ = 0x80000000u;
        internal const uint FILE_SHARE_READ = 0x00000001u;
        internal const uint FILE_SHARE_WRITE = 0x00000002u;
        internal const uint OPEN_EXISTING = 0x00000003u;
        /// <summary>
        /// Bypasses the system cache. This is why ReadRawBytes rounds every offset and length to
        /// 512-byte boundaries.
        /// </summary>
        internal const uint FILE_FLAG_NO_BUFFERING = 0x20000000u;

        /// <summary>
        /// The value CreateFile returns on failure. The handle field starts at it, and Dispose
        /// resets it back to this value.
        /// </summary>
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        // FAT directory entry attributes
        internal const byte ATTR_DIRECTORY = 0x10;
        /// <summary>
        /// Set on the volume label entry. Entries with it are excluded from directory recursion
        /// even when the directory bit is also set.
        /// </summary>
        internal const byte ATTR_VOLUME_ID = 0x08;
        /// <summary>
        /// Long-name slots carry read-only, hidden, system and volume bits together. They are
        /// compared after masking with 0x3F so that the two upper attribute bits are ignored.
        /// </summary>
        internal const byte ATTR_LFN = 0x0F;

        // First char of a deleted entry
        internal const byte DELETED_MARKER = 0xE5;

        // ══════════════════════════════════════════════════════════════════
        // State
        // ══════════════════════════════════════════════════════════════════

        private IntPtr _hDisk = INVALID_HANDLE_VALUE;
        /// <summary>
        /// Holds only the boot sector fields this class needs. It is filled once in Open.
        /// </summary>
        private BiosParameterBlock _bpb;
        private bool _isValid;

        /// <summary>
        /// BytesPerSector times SectorsPerCluster, for example 512 × 8 = 4096. It is both the read
        /// size for one cluster and the divisor for cluster counts.
        /// </summary>
        private uint _bytesPerCluster;
        /// <summary>
        /// Byte offset of the first FAT copy on the volume.
        /// </summary>
        private long _fatStartByte;
        /// <summary>
        /// Byte offset of cluster 2, the first data cluster. ReadClusterData measures every cluster
        /// from here.
        /// </summary>
        private long _dataStartByte;
        /// <summary>
        /// One entry per cluster number, with the top four bits masked off. A value of 0 means
        /// free, 0x0FFFFFF8 or above means end of chain, and anything else is the next cluster.
        /// </summary>
        private uint[] _fat;
        private uint _sectorsPerFAT;
        private uint _rootCluster;
        private uint _totalClusters;
        private uint _maxValidCluster; // totalClusters + 1 — exclusive upper bound for valid cluster numbers
        /// <summary>
        /// The letter without colon or backslash. It is copied into every ScanResult.
        /// </summary>
        private string _driveLetter;

        // media file extensions to report
        private static readonly HashSet<string> PhotoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "JPG","JPEG","PNG","GIF","BMP","TIFF","TIF","WEBP","RAW","CR2","CR3","NEF","ARW","DNG","ORF","RW2","PEF" };
        /// <summary>
        /// All three sets compare case-insensitively, so "jpg" and "JPG" both match. IsMediaFile
        /// and GetFileType both rely on them.
        /// </summary>
        private static readonly HashSet<string> VideoExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "MP4","MOV","AVI","MKV","WMV","FLV","MPEG","MPG","3GP","M4V","TS","MTS","M2TS","VOB","DIVX","XVID" };
        private static readonly HashSet<string> AudioExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "MP3","WAV","AAC","FLAC","OGG","WMA","M4A","AIFF","APE" };

        /// <summary>
        /// Mirrors only the fields read at fixed boot sector offsets in Open. It is not laid out to
        /// match the disk.
        /// </summary>
        private struct BiosParameterBlock
        {
            public ushort BytesPerSector;
            public byte SectorsPerCluster;
            public ushort ReservedSectors;
            public byte NumberOfFATs;
            public uint TotalSectors32;
            public uint SectorsPerFAT32;
            public uint RootCluster;
        }

        // ══════════════════════════════════════════════════════════════════
        // Open / Close
        // ══════════════════════════════════════════════════════════════════

        public string FileSystemType => "FAT32";
        public bool IsValid => _isValid;

        /// <summary>
        /// Accepts "E", "E:" or "E:\" and opens the volume device for raw reads. It returns false
        /// on any failure without throwing. On the early failure returns the handle may stay open
        /// until Dispose.
        /// </summary>
        public bool Open(string driveLetter)
        {
            try
            {
                // Trims the backslash first and then the colon, so "E:\" becomes "E".
                var letter = driveLetter.TrimEnd('\\').TrimEnd(':');
                var path = $"\\\\.\\{letter}:";

                // Sharing read and write lets the volume stay open for other processes while it is
                // scanned.
                _hDisk = CreateFile(path,
                    GENERIC_READ,
                    FILE_SHARE_READ | FILE_SHARE_WRITE,
                    IntPtr.Zero, OPEN_EXISTING,
                    FILE_FLAG_NO_BUFFERING,
                    IntPtr.Zero);

                if (_hDisk == INVALID_HANDLE_VALUE)
                {
                    Log($"Failed to open {path}, Win32={Marshal.GetLastWin32Error()}");
                    return false;
                }

                // Read boot sector
                var bootSector = ReadSectorBytes(0, 512);
                // Bytes 510 and 511 must hold 0x55 and 0xAA. ReadSectorBytes works here even
                // though BytesPerSector is still zero, because sector 0 gives offset 0.
                if (bootSector == null || bootSector[510] != 0x55 || bootSector[511] != 0xAA)
                {
                    Log("Invalid boot sector signature");
                    return false;
                }

                // Offsets 11, 13, 14, 16, 32, 36 and 44 hold sector size, sectors per cluster,
                // reserved sectors, FAT count, total sectors, sectors per FAT and root cluster.
                _bpb.BytesPerSector = BitConverter.ToUInt16(bootSector, 11);
                _bpb.SectorsPerCluster = bootSector[13];
                _bpb.ReservedSectors = BitConverter.ToUInt16(bootSector, 14);
                _bpb.NumberOfFATs = bootSector[16];
                _bpb.TotalSectors32 = BitConverter.ToUInt32(bootSector, 32);
                _bpb.SectorsPerFAT32 = BitConverter.ToUInt32(bootSector, 36);
                _bpb.RootCluster = BitConverter.ToUInt32(bootSector, 44);

                // A zero root cluster field falls back to 2, the first data cluster.
                _rootCluster = _bpb.RootCluster > 0 ? _bpb.RootCluster : 2;
                _bytesPerCluster = (uint)_bpb.BytesPerSector * _bpb.SectorsPerCluster;
                _sectorsPerFAT = _bpb.SectorsPerFAT32;

                // The FAT follows the reserved area. For example, 32 reserved sectors × 512 gives
                // byte 16384.
                _fatStartByte = (long)_bpb.ReservedSectors * _bpb.BytesPerSector;
                // The data region follows every FAT copy. With 2 FATs of 1000 sectors each,
                // 1,024,000 bytes are added, so cluster 2 starts at 1,040,384.
                _dataStartByte = _fatStartByte
                    + ((long)_bpb.NumberOfFATs * _sectorsPerFAT * _bpb.BytesPerSector);

                // Must run after _sectorsPerFAT and _fatStartByte are set, because LoadFAT reads
                // with both.
                LoadFAT();

                // Derive total clusters from the sector count
                uint totalSectors = _bpb.TotalSectors32;
                if (totalSectors == 0)
                    totalSectors = BitConverter.ToUInt32(bootSector, 32);

                // The FAT sectors are counted in as well. For example, (1,000,000 − 32) / 8 =
                // 124,996. A zero sectors-per-cluster value throws here, and the catch makes Open
                // return false.
                _totalClusters = (totalSectors - _bpb.ReservedSectors) / _bpb.SectorsPerCluster;
                // With 124,996 clusters, any number of 124,997 or above is rejected by the range
                // checks.
                _maxValidCluster = _totalClusters + 1;

                // Set only after every geometry field and the FAT are ready, since every public
                // entry point checks this flag.
                _isValid = true;
                _driveLetter = letter;

                Log($"Opened {driveLetter} — bpc={_bytesPerCluster} fatEntries={_fat.Length} rootCluster={_rootCluster} totalClusters={_totalClusters} maxCluster={_maxValidCluster}");
                return true;
            }
            catch (Exception ex)
            {
                Log("Open error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads only the first FAT copy, in one raw read. For example, 1000 sectors × 512 bytes
        /// gives 512,000 bytes, which is 128,000 entries.
        /// </summary>
        private void LoadFAT()
        {
            try
            {
                uint fatBytes = _sectorsPerFAT * _bpb.BytesPerSector;
                byte[] raw = ReadRawBytes(_fatStartByte, fatBytes);
                // An empty FAT makes IsPlausibleCluster reject every cluster and makes
                // CheckIntegrity return 50. GetNextCluster then reports end of chain for
                // everything.
                if (raw == null || raw.Length == 0) { _fat = new uint[0]; return; }

                // FAT32 reserves the top four bits of each entry, so they are masked off before
                // values are compared with 0 or the end-of-chain range.
                _fat = new uint[raw.Length / 4];
                for (int i = 0; i < _fat.Length; i++)
                    _fat[i] = BitConverter.ToUInt32(raw, i * 4) & 0x0FFFFFFF;

                Log($"FAT loaded — {_fat.Length} entries");
            }
            catch (Exception ex) { Log("LoadFAT error: " + ex.Message); _fat = new uint[0]; }
        }

        // ══════════════════════════════════════════════════════════════════
        // PUBLIC: FindDeletedFiles
        // Walks live directories from the root, collecting deleted media
        // entries and recursing into deleted subdirectories.
        // ══════════════════════════════════════════════════════════════════
        public List<ScanResult> FindDeletedFiles(IProgress<ScanProgressInfo> progress = null, System.Threading.CancellationToken ct = default)
        {
            // Shared by every recursive call, which appends to this list.
            var results = new List<ScanResult>();
            // Start clusters already scanned, shared by the live and the deleted walks. A
            // directory reachable twice, or a cycle, is therefore scanned once per scan.
            var visited = new HashSet<uint>();

            // Without a successful Open the geometry is unset, so an empty list is returned.
            if (!_isValid) { Log("Not valid — aborting"); return results; }

            Log("=== Scan started ===");

            // ── Walk live directories from root ───────────────────────────
            try
            {
                // An exception that escapes the walk ends it, but the results gathered so far are
                // still returned.
                ScanLiveDirectory(_rootCluster, "\\", results, visited, ct);
            }
            catch (Exception ex) { Log("Scan error: " + ex.Message); }

            Log($"=== Scan complete — {results.Count} items ===");
            return results;
        }

        // ── Walk a live (non-deleted) directory for 0xE5 entries ──────────
        private void ScanLiveDirectory(
            uint startCluster, string path,
            List<ScanResult> results, HashSet<uint> visited,
            System.Threading.CancellationToken ct)
        {
            // Clusters 0 and 1 are not data clusters. Add returns false for a start cluster seen
            // before.
            if (startCluster < 2 || !visited.Add(startCluster)) return;

            Log($"ScanLiveDir: {path} (cluster {startCluster})");

            // The whole live chain is read into one buffer before any entry is parsed.
            byte[] dirData = ReadDirClusters(startCluster, deletedDir: false);
            if (dirData == null) return;

            ProcessDirBuffer(dirData, path, results, visited, ct, deletedContext: false);
        }

        // ── Walk a deleted directory chain ────────────────────────────────
        private void ScanDeletedDirectory(
            uint startCluster, string path,
            List<ScanResult> results, HashSet<uint> visited,
            System.Threading.CancellationToken ct)
        {
            // Values from 0x0FFFFFF8 up are end-of-chain markers, not cluster numbers.
            if (startCluster < 2 || startCluster >= 0x0FFFFFF8) return;
            if (!visited.Add(startCluster)) return;

            Log($"ScanDeletedDir: {path} (cluster {startCluster})");

            byte[] dirData = ReadDirClusters(startCluster, deletedDir: true);
            if (dirData == null) return;

            ProcessDirBuffer(dirData, path, results, visited, ct, deletedContext: true);
        }

        // ── Parse a directory buffer: handle both live and deleted regions ─
        private void ProcessDirBuffer(
            byte[] dirData, string path,
            List<ScanResult> results, HashSet<uint> visited,
            System.Threading.CancellationToken ct,
            bool deletedContext)
        {
            // Steps through 32-byte entries. A trailing partial entry is ignored.
            for (int off = 0; off + 32 <= dirData.Length; off += 32)
            {
                // Cancellation is checked once per entry and returns quietly, leaving the partial
                // results in place.
                if (ct.IsCancellationRequested) return;

                byte firstByte = dirData[off];
                // A zero first byte means no later entries are in use. This holds inside deleted
                // directories too.
                if (firstByte == 0x00) break; // end of directory

                // The attribute byte sits at offset 11 of every entry.
                byte attr = dirData[off + 11];

                // Skip LFN entries and . / .. entries
                if ((attr & 0x3F) == ATTR_LFN) continue;
                // Skips the "." and ".." entries, which would otherwise loop back into this
                // directory or its parent.
                if (firstByte == '.') continue;

                // Inside a deleted directory every entry counts as deleted, because the whole
                // directory is gone even where an entry's name byte is intact.
                if (firstByte == DELETED_MARKER || deletedContext)
                {
                    // Mark the entry as deleted while parsing, then restore it
                    byte saved = dirData[off];
                    // The marker is swapped in only for the call and the saved byte is put back,
                    // so the buffer is unchanged when the loop moves on.
                    dirData[off] = DELETED_MARKER;
                    ParseDeletedEntry(dirData, off, path, results, visited, ct);
                    dirData[off] = saved;
                    continue;
                }

                // Live subdirectory — recurse into it to find deleted children
                if ((attr & ATTR_DIRECTORY) != 0 && (attr & ATTR_VOLUME_ID) == 0)
                {
                    // Uses both the high word at offset 20 and the low word at offset 26, which
                    // live entries still hold intact.
                    uint subFirst = ReadFirstClusterRaw(dirData, off);
                    if (subFirst >= 2 && subFirst < 0x0FFFFFF8)
                    {
                        string subName = GetShortName(dirData, off);
                        if (subName == "." || subName == "..") continue;
                        // Paths keep a trailing backslash, so "\" plus "DCIM" becomes "\DCIM\".
                        ScanLiveDirectory(subFirst, path + subName + "\\", results, visited, ct);
                    }
                }
            }
        }

        // ── Parse one deleted (0xE5) directory entry ──────────────────────
        private void ParseDeletedEntry(
            byte[] dirData, int offset, string path,
            List<ScanResult> results, HashSet<uint> visited,
            System.Threading.CancellationToken ct)
        {
            // Errors are caught per entry, so one malformed entry does not end the directory walk.
            try
            {
                byte attr = dirData[offset + 11];
                bool isDir = (attr & ATTR_DIRECTORY) != 0 && (attr & ATTR_VOLUME_ID) == 0;

                // 8.3 name (deleted first byte replaced by '_')
                byte[] nb = new byte[11];
                // Copies the 11 bytes of 8.3 name and extension, so the underscore swap below
                // leaves dirData untouched.
                Array.Copy(dirData, offset, nb, 0, 11);
                nb[0] = (byte)'_';
                // CleanName drops bytes outside printable ASCII, which removes stray high bytes
                // from the name.
                string base8 = CleanName(System.Text.Encoding.ASCII.GetString(nb, 0, 8).TrimEnd());
                string ext3 = CleanName(System.Text.Encoding.ASCII.GetString(nb, 8, 3).TrimEnd());

                // Try to resolve full filename from LFN chain
                string lfnName = ExtractLFN(dirData, offset);
                // A long name is preferred. A short-name-only file shows as, for example,
                // "_MG_0001" plus "." plus "JPG", with the lost first character shown as '_'.
                string fileName;
                if (!string.IsNullOrWhiteSpace(lfnName))
                    fileName = lfnName;
                else if (isDir)
                    fileName = string.IsNullOrWhiteSpace(base8) ? "_UNKNOWN_DIR" : base8;
                else
                    fileName = string.IsNullOrEmpty(ext3) ? base8 : base8 + "." + ext3;

                // Entries whose names clean down to nothing are dropped.
                if (string.IsNullOrWhiteSpace(fileName)) return;

                // Takes the text after the last dot, uppercased, so "IMG_0001.jpg" gives "JPG".
                string ext = isDir ? "" : Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
                string type = isDir ? "Folder" : GetFileType(ext);
                // Non-media files are dropped here, while folders always pass so they can be
                // listed and recursed into.
                if (!isDir && !IsMediaFile(ext)) return;

                // ── First cluster resolution ──────────────────────
                // offs+26 = low 16 bits of first cluster (high bits are inferred)
                // offs+28 = file size (bytes)
                uint fSize = BitConverter.ToUInt32(dirData, offset + 28);
                uint rawLow = BitConverter.ToUInt16(dirData, offset + 26);
                // Only the low word feeds resolution. ResolveDeletedCluster may return it
                // unchanged, widened with a high word, or swapped for a nearby cluster.
                uint fCluster = ResolveDeletedCluster(rawLow, fSize, isDir);

                // Offset 24 holds the last-write date and offset 22 the last-write time.
                ushort wDate = BitConverter.ToUInt16(dirData, offset + 24);
                ushort wTime = BitConverter.ToUInt16(dirData, offset + 22);
                DateTime modified = FATToDateTime(wDate, wTime);

                // Integrity: are enough of the expected clusters still free in the FAT?
                uint expectBytes = isDir ? _bytesPerCluster : fSize;
                // A directory is scored as one cluster, because its entry records size 0.
                int integrity = CheckIntegrity(fCluster, expectBytes);
                // Joins without doubling the separator, so "\DCIM\" and "IMG_0001.jpg" give
                // "\DCIM\IMG_0001.jpg".
                string fullPath = path.TrimEnd('\\') + "\\" + fileName;

                // A score of 80 or more reads as recoverable, 40 to 79 as partially recoverable,
                // and below 40 as overwritten. For example, 66 is partially recoverable.
                var result = new ScanResult
                {
                    Name = fileName,
                    Type = type,
                    Size = fSize,
                    FullPath = fullPath,
                    LastModified = modified,
                    IsDeleted = true,
                    Status = integrity >= 80 ? "Deleted - Recoverable" :
                                    integrity >= 40 ? "Deleted - Partially Recoverable" : "Deleted - Overwritten",
                    IntegrityScore = integrity,
                    FileSystem = "FAT32",
                    FirstCluster = fCluster,
                    IsDirectory = isDir,
                    FolderPath = path.TrimEnd('\\'),
                    DriveLetter = _driveLetter,
                };

                results.Add(result);
                Log($"  [{(isDir ? "DIR" : "FILE")}] {fullPath} rawLow={rawLow} resolved={fCluster} size={fSize} integrity={integrity}%");

                // Recurse into deleted subdirectory
                if (isDir && fCluster >= 2 && fCluster < 0x0FFFFFF8)
                    ScanDeletedDirectory(fCluster, fullPath + "\\", results, visited, ct);
            }
            catch (Exception ex) { Log($"ParseDeletedEntry error at offset {offset}: {ex.Message}"); }
        }

        // ══════════════════════════════════════════════════════════════════
        // CLUSTER RESOLUTION
        // Only the low 16 bits of a deleted entry's first cluster are used;
        // the full cluster number is inferred from them.
        // ══════════════════════════════════════════════════════════════════

        private uint ResolveDeletedCluster(uint lowCluster, uint fileSize, bool isDir)
        {
            // A zero low word means the entry never had a cluster. Returning 0 makes
            // CheckIntegrity score it 0.
            if (lowCluster == 0) return 0;

            // The low word alone is accepted first, which covers every cluster below 65,536.
            if (IsPlausibleCluster(lowCluster, isDir)) return lowCluster;

            // ── Strategy A: High-Order Candidates ──
            // For large drives, the high 16 bits of a cluster number usually match
            // the high-order range of the drive. We scan those candidates.
            uint maxMeaningfulHigh = Math.Min(0xFFFF, _maxValidCluster >> 16);
            // Only high words reachable on this volume are tried. With _maxValidCluster at
            // 1,000,001, 1,000,001 >> 16 is 15, so highs 1 through 15 are tried.
            for (uint high = 1; high <= maxMeaningfulHigh; high++)
            {
                // For example, low 0x1234 with high 3 gives 0x31234.
                uint candidate = (high << 16) | lowCluster;
                if (candidate >= _maxValidCluster || candidate < 2) continue;
                // The first plausible candidate wins, so lower high words take priority over
                // higher ones.
                if (IsPlausibleCluster(candidate, isDir))
                {
                    Log($"  HighOrderResolve: low={lowCluster:X4} → full={candidate:X8}");
                    return candidate;
                }
            }

            // ── Strategy B: Sequential Proximity ──
            // Files are often allocated in contiguous blocks, 
            // so scan the clusters near the low value.
            int startTry = lowCluster > 100 ? (int)lowCluster - 100 : 2;
            // The window is 100 clusters on either side, clipped to the valid range. For example,
            // low 50 gives clusters 2 to 150.
            uint endTry = Math.Min((_maxValidCluster) - 1, lowCluster + 100);
            for (uint c = (uint)startTry; c <= endTry; c++)
            {
                // The low value itself already failed above, so it is skipped.
                if (c == lowCluster) continue;
                if (IsPlausibleCluster(c, isDir))
                {
                    Log($"  SequentialResolve: low={lowCluster:X4} → full={c:X8}");
                    return c;
                }
            }

            return lowCluster; // Give up and return the original — will likely fail
        }

        /// <summary>
        /// A cluster must be in range, free or end-of-chain in the cached FAT, and its first bytes
        /// must look like the expected content. Each call reads one cluster from disk.
        /// </summary>
        private bool IsPlausibleCluster(uint cluster, bool isDir)
        {
            if (cluster < 2) return false;
            if (cluster >= _maxValidCluster) return false;
            // Guards the array index when the FAT holds fewer entries than the computed cluster
            // count.
            if (cluster >= (uint)_fat.Length) return false;

            uint nextCluster = _fat[cluster];
            // A cluster that still links to another cluster belongs to a live chain, so it cannot
            // be the deleted entry's start.
            if (nextCluster != 0 && nextCluster < 0x0FFFFFF8) return false;

            byte[] data = ReadClusterData(cluster);
            if (data == null || data.Length < 4) return false;

            // For a directory, the first 32 bytes must look like an entry: the deleted marker or
            // printable ASCII first, and an attribute of none, directory, long-name or directory
            // plus archive.
            if (isDir)
            {
                byte sig = data[0];
                byte at = data[11];
                bool validSig = sig == 0xE5 || (sig >= 0x20 && sig < 0x7F);
                bool validAttr = at == 0x00 || at == 0x10 || at == 0x0F || at == 0x30;
                return validSig && validAttr;
            }

            // Files are only accepted when their first cluster begins with one of the known media
            // signatures.
            return HasMediaSignature(data);
        }

        /// <summary>
        /// Compares leading bytes with fixed file signatures and returns true on the first match.
        /// BMP and MP3 frame checks compare only two bytes, so they match more loosely than the
        /// four-byte checks.
        /// </summary>
        private static bool HasMediaSignature(byte[] d)
        {
            if (d == null || d.Length < 4) return false;
            if (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return true;      // JPEG
            if (d[0] == 0x89 && d[1] == 0x50 && d[2] == 0x4E && d[3] == 0x47) return true; // PNG
            if (d[0] == 0x47 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x38) return true; // GIF
            if (d[0] == 0x42 && d[1] == 0x4D) return true;                      // BMP
            if (d[0] == 0x49 && d[1] == 0x49 && d[2] == 0x2A && d[3] == 0x00) return true; // TIFF LE
            if (d[0] == 0x4D && d[1] == 0x4D && d[2] == 0x00 && d[3] == 0x2A) return true; // TIFF BE
            if (d[0] == 0x52 && d[1] == 0x49 && d[2] == 0x46 && d[3] == 0x46) return true; // RIFF (WebP/AVI)
            // Checks for the "ftyp" box name at bytes 4 to 7, rather than at the start of the
            // file.
            if (d.Length >= 8 && d[4] == 0x66 && d[5] == 0x74 && d[6] == 0x79 && d[7] == 0x70) return true; // MP4/MOV
            if (d[0] == 0xFF && (d[1] == 0xFB || d[1] == 0xF3 || d[1] == 0xF2)) return true; // MP3
            if (d[0] == 0x49 && d[1] == 0x44 && d[2] == 0x33) return true;      // ID3 (MP3)
            if (d[0] == 0x66 && d[1] == 0x4C && d[2] == 0x61 && d[3] == 0x43) return true; // FLAC
            if (d[0] == 0x4F && d[1] == 0x67 && d[2] == 0x67 && d[3] == 0x53) return true; // OGG
            // Checks for "WEBP" at bytes 8 to 11, which follows a RIFF header.
            if (d.Length >= 12 && d[8] == 0x57 && d[9] == 0x45 && d[10] == 0x42 && d[11] == 0x50) return true; // WebP
            if (d[0] == 0x1A && d[1] == 0x45 && d[2] == 0xDF && d[3] == 0xA3) return true; // MKV/WebM
            return false;
        }

        // ══════════════════════════════════════════════════════════════════
        // LFN EXTRACTION
        // When a file is deleted, each LFN slot (attr=0x0F) is marked deleted too.
        // The chain is: [highest ordinal] [...other LFN fragments...] [ordinal 1] then the 8.3 short entry.
        // We walk BACKWARDS from the short entry collecting the Unicode fragments.
        // ══════════════════════════════════════════════════════════════════

        internal static string ExtractLFN(byte[] dirData, int entryOffset)
        {
            // Holds one fragment per slot, in the order the slots are met walking backwards.
            var lfnParts = new System.Collections.Generic.List<string>();
            // Starts with the entry immediately before the short entry, which holds the start of
            // the name.
            int scanPos = entryOffset - 32;

            while (scanPos >= 0)
            {
                // Slots are recognised by attribute alone, since a deleted slot keeps its 0x0F
                // attribute while its first byte changes.
                bool isLFN = (dirData[scanPos + 11] & 0x3F) == ATTR_LFN;
                if (!isLFN) break;

                try
                {
                    // Each slot holds 13 UTF-16 units, split 5, 6 and 2 at byte offsets 1, 14 and
                    // 28.
                    char[] chars = new char[13];
                    // 5 chars at offset+1
                    for (int j = 0; j < 5; j++)
                        chars[j] = (char)BitConverter.ToUInt16(dirData, scanPos + 1 + j * 2);
                    // 6 chars at offset+14
                    for (int j = 0; j < 6; j++)
                        chars[5 + j] = (char)BitConverter.ToUInt16(dirData, scanPos + 14 + j * 2);
                    // 2 chars at offset+28
                    for (int j = 0; j < 2; j++)
                        chars[11 + j] = (char)BitConverter.ToUInt16(dirData, scanPos + 28 + j * 2);

                    var sb = new System.Text.StringBuilder();
                    foreach (char c in chars)
                    {
                        // 0x0000 ends the name and 0xFFFF fills unused positions, so both stop
                        // this fragment.
                        if (c == '\0' || c == '\uFFFF') break;
                        sb.Append(c);
                    }
                    lfnParts.Add(sb.ToString());
                }
                catch { break; }

                scanPos -= 32;
            }

            // Null tells the caller to fall back to the 8.3 name.
            if (lfnParts.Count == 0) return null;

            // Fragments were collected lowest ordinal first, which is already name order
            string assembled = string.Concat(lfnParts).TrimEnd('\0', '\uFFFF');

            return string.IsNullOrWhiteSpace(assembled) ? null : assembled;
        }

        // ══════════════════════════════════════════════════════════════════
        // HELPERS
        // ══════════════════════════════════════════════════════════════════

        /// <summary>Read all clusters in a directory chain (live or deleted-start) into one buffer.</summary>
        private byte[] ReadDirClusters(uint startCluster, bool deletedDir)
        {
            // Returns null only when an exception occurs. A bad start cluster gives an empty array
            // instead.
            try
            {
                using (var buf = new MemoryStream())
                {
                    uint cur = startCluster;
                    int max = deletedDir ? 1024 : 10000; // limit hops on deleted chains
                    // Stops a chain that loops back on itself. The caller's visited set only
                    // covers start clusters.
                    var visitedClusters = new HashSet<uint>();

                    for (int hop = 0; hop < max; hop++)
                    {
                        // Out-of-range and repeated clusters end the chain quietly.
                        if (cur < 2 || cur >= _maxValidCluster || visitedClusters.Contains(cur)) break;
                        visitedClusters.Add(cur);
                        byte[] data = ReadClusterData(cur);
                        if (data == null) break;
                        buf.Write(data, 0, data.Length);

                        // For deleted dirs, stop at end-of-chain or a freed FAT entry
                        if (deletedDir)
                        {
                            // Deleted chains usually have freed FAT entries, so a 0 here stops
                            // after the first cluster.
                            uint next = GetNextCluster(cur);
                            if (next >= 0x0FFFFFF8 || next == 0) break;
                            cur = next;
                        }
                        else
                        {
                            uint next = GetNextCluster(cur);
                            // Rejects free, reserved, self-linked and end-of-chain values. The
                            // range check covers the end markers.
                            if (next <= 1 || next == cur || next >= _maxValidCluster) break;
                            cur = next;
                        }
                    }

                    // The buffer length is the number of clusters read times _bytesPerCluster.
                    return buf.ToArray();
                }
            }
            catch (Exception ex) { Log($"ReadDirClusters error start={startCluster}: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Assumes the file was contiguous from firstCluster and returns the percentage of those
        /// FAT entries that are free or end markers.
        /// </summary>
        private int CheckIntegrity(uint firstCluster, uint dataSize)
        {
            if (firstCluster < 2) return 0;
            // An empty file has no clusters that could have been reused, so it scores 100.
            if (dataSize == 0) return 100;
            if (_fat.Length == 0) return 50;

            // Rounds up to whole clusters. For example, 10,000 bytes with 4096-byte clusters needs
            // 3.
            uint expect = Math.Max(1u, (dataSize + _bytesPerCluster - 1) / _bytesPerCluster);
            uint found = 0;

            // Cap iteration on very large files
            for (uint i = 0; i < expect && i < 10000; i++)
            {
                uint c = firstCluster + i;
                // Clusters past the FAT end are not counted as found, which lowers the score.
                if (c >= (uint)_fat.Length) break;
                uint val = _fat[c];
                if (val == 0 || val >= 0x0FFFFFF8) found++;
            }

            // For example, 2 of 3 expected clusters found gives 200 / 3 = 66.
            return (int)(found * 100 / expect);
        }

        // ── Preview: loads the first N bytes (at most the file) from a cluster chain ────────
        public byte[] PreviewFile(uint firstCluster, uint fileSize, int maxBytes = 8192)
        {
            // Returns null before Open or for a cluster below 2. The caller passes the size and
            // cluster from a ScanResult.
            if (!_isValid || firstCluster < 2) return null;
            // A zero file size leaves maxBytes as the only limit. A size of 3000 lowers it to
            // 3000.
            if (fileSize > 0) maxBytes = (int)Math.Min(maxBytes, fileSize);

            try
            {
                using (var output = new MemoryStream())
                {
                    uint cur = firstCluster;
                    int total = 0;
                    // Rounds up to clusters, so 8192 bytes at 4096 per cluster is 2 hops.
                    int maxClusters = (maxBytes + (int)_bytesPerCluster - 1) / (int)_bytesPerCluster;

                    for (int hop = 0; hop < maxClusters; hop++)
                    {
                        if (cur < 2 || cur >= _maxValidCluster) break;
                        byte[] d = ReadClusterData(cur);
                        if (d == null) break;
                        // Cuts the last cluster so the output never exceeds maxBytes.
                        int chunk = Math.Min(d.Length, maxBytes - total);
                        output.Write(d, 0, chunk);
                        total += chunk;
                        if (total >= maxBytes) break;
                        uint next = GetNextCluster(cur);
                        // A free or self-linked FAT entry falls back to the next sequential
                        // cluster. End markers fail the range check at the top of the loop.
                        cur = (next == 0 || next == cur) ? cur + 1 : next;
                    }

                    return output.ToArray();
                }
            }
            catch { return null; }
        }

        // ── Full recovery: writes complete cluster chain ──────────────────
        public byte[] RecoverFile(uint firstCluster, uint fileSize)
        {
            // Same preconditions as PreviewFile. The whole file is built in memory.
            if (!_isValid || firstCluster < 2) return null;

            try
            {
                using (var output = new MemoryStream())
                {
                    uint cur = firstCluster;
                    long bytesWritten = 0;
                    long maxBytes = fileSize;
                    // For example, 10,000 bytes at 4096 per cluster is 3 hops. A size of 0 still
                    // allows 1 hop, which writes nothing.
                    uint maxHops = Math.Max(1u, (fileSize + _bytesPerCluster - 1) / _bytesPerCluster);

                    for (uint hop = 0; hop < maxHops; hop++)
                    {
                        if (cur < 2 || cur >= _maxValidCluster) break;
                        byte[] d = ReadClusterData(cur);
                        if (d == null) break;

                        long remaining = maxBytes - bytesWritten;
                        // Writes 4096, 4096 and then 1808 bytes for a 10,000-byte file, so the
                        // output matches the recorded size.
                        int toWrite = (int)Math.Min((long)d.Length, remaining);
                        output.Write(d, 0, toWrite);
                        bytesWritten += toWrite;

                        uint next = GetNextCluster(cur);
                        // On deleted file chains, gaps happen — try next sequential cluster
                        cur = (next == 0 || next == cur) ? cur + 1 : next;
                    }

                    return output.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Callers ensure the cluster is at least 2. A smaller value would wrap the subtraction.
        /// </summary>
        private byte[] ReadClusterData(uint cluster)
        {
            // Cluster 2 sits at _dataStartByte. For example, cluster 5 with 4096-byte clusters is
            // 12,288 bytes further on.
            long byteOffset = _dataStartByte + ((long)(cluster - 2) * _bytesPerCluster);
            return ReadRawBytes(byteOffset, _bytesPerCluster);
        }

        private byte[] ReadSectorBytes(long sectorNumber, uint byteCount)
            => ReadRawBytes(sectorNumber * _bpb.BytesPerSector, byteCount);

        /// <summary>
        /// Uses the handle opened in Open.
        /// </summary>
        private byte[] ReadRawBytes(long byteOffset, uint count) => ReadRawBytes(_hDisk, byteOffset, count);

        /// <summary>
        /// Returns exactly count bytes from any byte offset, or null on any failure.
        /// </summary>
        internal static byte[] ReadRawBytes(IntPtr hDisk, long byteOffset, uint count)
        {
            try
            {
                // Align to 512-byte boundary (required by FILE_FLAG_NO_BUFFERING)
                long alignedOffset = (byteOffset / 512) * 512;
                // Distance from the aligned start to the requested byte. It is later used to slice
                // the result out of the larger read.
                uint intraOffset = (uint)(byteOffset - alignedOffset);

                // For example, offset 1000 with count 100 gives aligned offset 512, inner offset
                // 488 and 1024 bytes read.
                uint alignedCount = ((count + intraOffset + 511) / 512) * 512;
                byte[] raw = new byte[alignedCount];

                if (!SetFilePointerEx(hDisk, alignedOffset, out _, 0)) return null;
                if (!ReadFile(hDisk, raw, alignedCount, out uint rd, IntPtr.Zero)) return null;
                // A short read near the end of the volume yields null instead of a partial buffer.
                if (rd < intraOffset + count) return null;

                byte[] result = new byte[count];
                Buffer.BlockCopy(raw, (int)intraOffset, result, 0, (int)count);
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Clusters beyond the cached FAT report end of chain, so every chain walk stops there.
        /// </summary>
        private uint GetNextCluster(uint cluster)
        {
            if (cluster >= (uint)_fat.Length) return 0x0FFFFFFF;
            return _fat[cluster];
        }

        private static uint ReadFirstClusterRaw(byte[] d, int offset)
        {
            // Read raw 16-bit high and low without stripping 0xE5
            ushort lo = BitConverter.ToUInt16(d, offset + 26);
            // Offset 20 holds the high word of the first cluster in FAT32 entries.
            uint hi = BitConverter.ToUInt16(d, offset + 20);
            return lo | (hi << 16);
        }

        /// <summary>
        /// Builds a display name for a live entry. "DCIM" padded with spaces becomes "DCIM", and a
        /// blank base becomes "UNKNOWN".
        /// </summary>
        private static string GetShortName(byte[] dirData, int offset)
        {
            string base8 = CleanName(
                System.Text.Encoding.ASCII.GetString(dirData, offset, 8).TrimEnd());
            string ext3 = CleanName(
                System.Text.Encoding.ASCII.GetString(dirData, offset + 8, 3).TrimEnd());

            if (string.IsNullOrEmpty(base8)) base8 = "UNKNOWN";
            return string.IsNullOrEmpty(ext3) ? base8 : base8 + "." + ext3;
        }

        /// <summary>
        /// Keeps only ASCII 32 through 126, then trims. Null or empty input gives an empty string.
        /// </summary>
        internal static string CleanName(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return string.Empty;
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (char c in raw)
                if (c >= 32 && c < 127) sb.Append(c);
            return sb.ToString().Trim();
        }

        internal static bool IsMediaFile(string ext) =>
            PhotoExt.Contains(ext) || VideoExt.Contains(ext) || AudioExt.Contains(ext);

        /// <summary>
        /// An empty extension is treated as a folder. Unknown extensions give "File".
        /// </summary>
        internal static string GetFileType(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return "Folder";
            if (PhotoExt.Contains(ext)) return "Photo";
            if (VideoExt.Contains(ext)) return "Video";
            if (AudioExt.Contains(ext)) return "Audio";
            return "File";
        }

        /// <summary>
        /// The date packs 7 bits of years after 1980, 4 of month and 5 of day. The time packs 5
        /// bits of hour, 6 of minute and 5 of two-second units.
        /// </summary>
        internal static DateTime FATToDateTime(ushort date, ushort time)
        {
            try
            {
                int year = ((date >> 9) & 0x7F) + 1980;
                // A zero month or day field is raised to 1 so the constructor accepts it.
                int month = Math.Max(1, (date >> 5) & 0x0F);
                int day = Math.Max(1, date & 0x1F);
                int hour = Math.Min(23, (time >> 11) & 0x1F);
                int min = Math.Min(59, (time >> 5) & 0x3F);
                // Capped at 58, so a field of 31, which is 62 seconds, becomes 58. A day that is
                // invalid for its month still throws and gives MinValue.
                int sec = Math.Min(58, (time & 0x1F) * 2);
                return new DateTime(year, month, day, hour, min, sec);
            }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// Output goes only to attached debug listeners.
        /// </summary>
        private static void Log(string msg) => Debug.WriteLine("[FAT32] " + msg);

        /// <summary>
        /// A second call does nothing, because the handle is reset after closing.
        /// </summary>
        public void Dispose()
        {
            if (_hDisk != INVALID_HANDLE_VALUE)
            {
                CloseHandle(_hDisk);
                _hDisk = INVALID_HANDLE_VALUE;
            }
        }
    }
}
