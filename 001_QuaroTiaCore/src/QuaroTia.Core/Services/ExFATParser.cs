/*
 * Reads an exFAT volume directly through a raw Win32 handle, finds media files (photos, video,
 * audio) in its directory tree and reads their data back from the cluster heap. Open must succeed
 * first: it checks the drive format, opens the volume and parses the boot sector, which sets the
 * geometry fields and _open that every other public method needs. Both scan methods walk the
 * directory tree recursively from the root cluster and turn matching entry sets into ScanResult
 * items. RecoverFile and PreviewFile follow the FAT from a file's first cluster, and step to the
 * next cluster in sequence where the FAT gives no link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using QuaroTia.Core.Models;

namespace QuaroTia.Core.Services
{
    public sealed class ExFATParser : IDisposable
    {
        /// <summary>
        /// Set only by ReadBootSector once the boot sector has passed its checks, and cleared by
        /// Dispose; the scan and read methods return empty or null while it is false.
        /// </summary>
        private bool _open;
        private IntPtr _hDisk = INVALID_HANDLE;
        /// <summary>
        /// Held in sectors, as the boot sector stores it; every use multiplies it by
        /// _bytesPerSector to get a byte offset.
        /// </summary>
        private ulong _fatOffset;
        private ulong _clusterHeapOffset;
        /// <summary>
        /// Valid cluster numbers run from 2 to _clusterCount + 1, and every chain walk stops on a
        /// number outside that range.
        /// </summary>
        private uint _clusterCount;
        private uint _rootDirCluster;
        private uint _bytesPerSector;
        private uint _bytesPerCluster;
        private static readonly IntPtr INVALID_HANDLE = new IntPtr(-1);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool ReadFile(IntPtr hFile, byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, out long lpNewFilePointer, uint dwMoveMethod);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);
        /// <summary>
        /// Access, share and creation values passed to CreateFile in Open; sharing read and write
        /// lets the handle open while the volume stays mounted.
        /// </summary>
        const uint GENERIC_READ = 0x80000000, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2;
        /// <summary>
        /// With FILE_FLAG_NO_BUFFERING, Windows requires read offsets and lengths to be multiples
        /// of the sector size; whole clusters and the 512-byte boot sector read meet this on common
        /// sector sizes.
        /// </summary>
        const uint OPEN_EXISTING = 3, FILE_FLAG_NO_BUFFERING = 0x20000000;

        // Media file types
        private static readonly HashSet<string> PhotoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".jpg",".jpeg",".png",".gif",".bmp",".tiff",".tif",".webp",".heic",".heif",
          ".raw",".cr2",".cr3",".nef",".nrw",".arw",".srf",".sr2",".orf",".rw2",".dng",
          ".pef",".raf",".3fr",".erf",".mef",".mos",".mrw",".ptx",".r3d",".x3f",
          ".rwl",".kdc",".dcr",".bay",".wbmp",".tga",".psd",".svg" };
        /// <summary>
        /// Matched with Path.GetExtension output, which keeps the leading dot, so every entry here
        /// carries its dot; the comparer ignores case, so ".JPG" also matches.
        /// </summary>
        private static readonly HashSet<string> VideoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mp4",".mov",".avi",".mkv",".wmv",".flv",".webm",".m4v",".3gp",".3g2",
          ".mts",".m2ts",".ts",".mpg",".mpeg",".vob",".divx",".xvid",".rm",".rmvb",
          ".asf",".dv",".f4v",".m2v",".ogv" };
        private static readonly HashSet<string> AudioExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ".mp3",".wav",".aac",".flac",".ogg",".m4a",".wma",".aiff",".opus",
          ".ape",".alac",".ra",".mid",".midi",".amr",".ac3",".dts",".mka" };

        /// <summary>
        /// Accepts "E", "E:" or "E:\" because the trailing backslash and colon are trimmed before
        /// the letter is used; any exception gives false rather than being thrown.
        /// </summary>
        public bool Open(string driveLetter)
        {
            try
            {
                var letter = driveLetter.TrimEnd('\\').TrimEnd(':');

                // Check if drive uses exFAT via DriveInfo
                try
                {
                    // DriveInfo rejects a drive that is not ready or not formatted exFAT before
                    // any raw handle is opened.
                    var di = new System.IO.DriveInfo(letter + ":\\");
                    if (!di.IsReady) return false;
                    if (!di.DriveFormat.Equals("exFAT", StringComparison.OrdinalIgnoreCase)) return false;
                }
                catch { return false; }

                // The \\.\E: form opens the whole volume, so offset 0 of the handle is the exFAT
                // boot sector.
                var diskPath = @"\\.\" + letter + ":";
                _hDisk = CreateFile(diskPath, GENERIC_READ,
                    FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING,
                    FILE_FLAG_NO_BUFFERING, IntPtr.Zero);
                if (_hDisk == INVALID_HANDLE) return false;
                // The handle stays open even when the boot sector check fails; _open is still
                // false then, so the scan methods do nothing, and Dispose closes the handle.
                return ReadBootSector();
            }
            catch { return false; }
        }

        // Scan for existing (non-deleted) files
        public List<ScanResult> FindExistingFiles(string driveLetter,
            IProgress<ScanProgressInfo> progress, CancellationToken ct)
        {
            var results = new List<ScanResult>(2048);
            // The capacity of 2048 only saves regrowth; an unopened parser gives an empty list,
            // not null.
            if (!_open) return results;

            var letter = driveLetter.TrimEnd('\\').TrimEnd(':').ToUpperInvariant();
            var rootPath = letter + ":\\";

            // With deletedOnly false, the walk adds in-use media entries and also deleted media
            // entries that sit in live directories, which are marked IsDeleted.
            WalkDirectory(_rootDirCluster, rootPath, rootPath, letter, results,
                false, 0, progress, ct);

            Report(progress, 100, $"exFAT: {results.Count} existing files found", null, results.Count);
            return results;
        }

        // Scan for deleted file entries
        public List<ScanResult> FindDeletedFiles(string driveLetter,
            IProgress<ScanProgressInfo> progress, CancellationToken ct)
        {
            var results = new List<ScanResult>(2048);
            if (!_open) return results;

            var letter = driveLetter.TrimEnd('\\').TrimEnd(':').ToUpperInvariant();
            var rootPath = letter + ":\\";

            // With deletedOnly true, live directories are still entered so that deleted entries
            // deep in the tree are found, but only deleted entries are added.
            WalkDirectory(_rootDirCluster, rootPath, rootPath, letter, results,
                true, 0, progress, ct);

            Report(progress, 100, $"exFAT: {results.Count} deleted entries found", null, results.Count);
            return results;
        }

        // Walk a directory cluster chain, parse entries
        private void WalkDirectory(uint dirCluster, string folderPath, string root,
            string driveLetter, List<ScanResult> results, bool deletedOnly,
            int depth, IProgress<ScanProgressInfo> progress, CancellationToken ct,
            long dirLength = 16 * 1024 * 1024, bool noFatChain = false)
        {
            // The depth limit of 32 ends runaway recursion on a looped or corrupt tree; cluster
            // numbers 0 and 1 are not data clusters.
            if (ct.IsCancellationRequested || depth > 32 || dirCluster < 2) return;

            // The root is read with the 16 MiB default because the root has no length stored for
            // it; subdirectories pass their stream DataLength and NoFatChain flag, capped at the
            // same size.
            var data = ReadClusterChain(dirCluster, (int)Math.Min(dirLength, 16 * 1024 * 1024), noFatChain);
            if (data == null || data.Length == 0) return;

            int pos = 0;
            while (pos + 32 <= data.Length && !ct.IsCancellationRequested)
            {
                byte b = data[pos];

                // A zero entry type marks the end of the directory, so nothing after it is parsed.
                if (b == 0x00) break; // end

                // 0x85 is a file entry with the InUse bit (0x80) set; 0x05 is the same entry type
                // with InUse cleared, which is how exFAT marks a deleted file.
                bool isInUse = (b == 0x85);
                bool isDeleted = (b == 0x05);

                // Other primary types, such as bitmap, up-case or volume label entries, and stray
                // secondary entries are skipped one 32-byte slot at a time.
                if (!isInUse && !isDeleted) { pos += 32; continue; }

                // deletedOnly mode: in-use entries are only followed into subdirectories
                if (deletedOnly && isInUse)
                {
                    byte dirSecondary = data[pos + 1];
                    // The byte after the type is the secondary count, so a file with a stream
                    // entry and two name entries has a count of 3 and spans (1 + 3) * 32 = 128
                    // bytes.
                    int dirSetLen = (1 + (int)dirSecondary) * 32;
                    if (pos + dirSetLen <= data.Length)
                    {
                        var e = ParseEntrySet(data, pos, dirSecondary, false);
                        if (e != null && ((FileAttributes)e.Attributes & FileAttributes.Directory) != 0 && e.FirstCluster >= 2)
                        {
                            var sub = folderPath.TrimEnd('\\') + "\\" + e.Name + "\\";
                            WalkDirectory(e.FirstCluster, sub, root, driveLetter, results,
                                true, depth + 1, progress, ct, e.DataLength, e.NoFatChain);
                        }
                        pos += dirSetLen;
                    }
                    else pos += 32;
                    continue;
                }

                byte secondary = data[pos + 1];
                int setLen = (1 + secondary) * 32;
                // A set cut off by the end of the read buffer (for example, by the 16 MiB cap) is
                // skipped rather than parsed from bytes that were not read.
                if (pos + setLen > data.Length) { pos += 32; continue; }

                var entry = ParseEntrySet(data, pos, secondary, isDeleted);
                // Sets that fail parsing are skipped whole, so their name entries are not read
                // again as separate entries.
                if (entry == null) { pos += setLen; continue; }

                bool isDir = ((FileAttributes)entry.Attributes & FileAttributes.Directory) != 0;

                // Deleted directories are never entered, in either mode, because their clusters
                // may have been reused.
                if (isDir && isInUse && !deletedOnly)
                {
                    // Recurse into subdirectory
                    var sub = folderPath.TrimEnd('\\') + "\\" + entry.Name + "\\";
                    WalkDirectory(entry.FirstCluster, sub, root, driveLetter, results,
                        false, depth + 1, progress, ct, entry.DataLength, entry.NoFatChain);
                }
                else if (!isDir)
                {
                    var ext = Path.GetExtension(entry.Name);
                    // Non-media files are dropped here, so only the three extension sets decide
                    // what is reported.
                    if (IsMedia(ext))
                    {
                        var ft = GetFileType(ext);

                        // The prefix keeps deleted and live entries with the same path apart in
                        // FullPath, while FolderPath stays a plain path without the trailing
                        // backslash.
                        string prefix = isDeleted ? "[exFAT DELETED] " : "";
                        var result = new ScanResult
                        {
                            Name = entry.Name,
                            Type = ft,
                            Size = entry.DataLength,
                            FullPath = prefix + folderPath + entry.Name,
                            FolderPath = folderPath.TrimEnd('\\'),
                            LastModified = entry.ModifiedTime,
                            IsDeleted = isDeleted,
                            IsDirectory = false,
                            Status = isDeleted ? "Deleted - Recoverable" : "Existing",
                            IntegrityScore = isDeleted ? 75 : 100,
                            FileSystem = "exFAT",
                            DriveLetter = driveLetter,
                            FirstCluster = entry.FirstCluster
                        };
                        // Reports go out once per added file with percent -1, which Report turns
                        // into 0, because a recursive walk has no known total.
                        lock (results) { results.Add(result); }
                        Report(progress, -1, "exFAT: " + folderPath, entry.Name, results.Count);
                    }
                }
                pos += setLen;
            }
        }

        // Parse a 0x85 + 0xC0 + 0xC1... entry set
        private ExFatEntry ParseEntrySet(byte[] data, int start, int secondaryCount, bool isDeleted)
        {
            // 0x85 file entry
            var attributes = BitConverter.ToUInt16(data, start + 4);
            // The file entry holds the FileAttributes word at offset 4 and the packed
            // last-modified timestamp at offset 12.
            var modifiedRaw = BitConverter.ToUInt32(data, start + 12);
            var modified = ExFatTimestamp(modifiedRaw);

            // 0xC0 stream extension
            if (secondaryCount < 1) return null;
            int o = start + 0x20;
            byte streamType = data[o];
            // 0xC0 is the stream extension entry in use and 0x40 is the same with InUse cleared,
            // as found after a deleted file entry.
            if (streamType != 0xC0 && streamType != 0x40) return null;

            // In the stream extension, offset 1 holds the flags (bit 1 is NoFatChain), offset 3
            // the name length in characters, offset 20 the first cluster and offset 24 the 64-bit
            // data length.
            var nameLen = data[o + 3];
            var dataLen = (long)BitConverter.ToUInt64(data, o + 24);
            var startCluster = BitConverter.ToUInt32(data, o + 20);

            if (nameLen == 0 || nameLen > 255) return null;
            // A name needs at least one name entry after the stream entry, so fewer than two
            // secondaries cannot hold a name.
            if (secondaryCount < 2) return null;

            // Read filename from 0xC1 entries
            var sb = new System.Text.StringBuilder(nameLen);
            // Each 0xC1 (or deleted 0x41) name entry carries 15 UTF-16 characters from offset 2; a
            // 20-character name takes 15 from the first entry and 5 from the second.
            for (int i = 1; i < secondaryCount && sb.Length < nameLen; i++)
            {
                int no = start + (i + 1) * 32;
                if (no + 32 > data.Length) break;
                byte t = data[no];
                if (t != 0xC1 && t != 0x41) break;
                for (int j = 0; j < 15 && sb.Length < nameLen; j++)
                {
                    int off = no + 2 + j * 2;
                    if (off + 1 >= data.Length) break;
                    var ch = (char)BitConverter.ToUInt16(data, off);
                    // A NUL character ends the name early even if nameLen asks for more.
                    if (ch == 0) break;
                    sb.Append(ch);
                }
            }

            var name = sb.ToString().Trim();
            if (string.IsNullOrEmpty(name)) return null;
            // Characters that Windows does not allow in file names become '_' so the name can be
            // joined into FullPath and used for saving.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            if (name.Length > 255) name = name.Substring(0, 255);

            return new ExFatEntry
            {
                Name = name,
                Attributes = attributes,
                FirstCluster = startCluster,
                DataLength = dataLen,
                NoFatChain = (data[o + 1] & 0x02) != 0,
                ModifiedTime = modified
            };
        }

        // Read a file's clusters into a byte array
        public byte[] RecoverFile(uint firstCluster, long fileSize)
        {
            // Reads at most 512 MiB; a shorter read returns only the bytes actually read, and a
            // read that gets nothing gives null.
            if (!_open || firstCluster < 2) return null;
            try
            {
                const int maxSingle = 512 * 1024 * 1024; // 512MB max single file
                long toRead = Math.Min(fileSize, maxSingle);
                var result = new byte[toRead];
                long outPos = 0;
                uint cluster = firstCluster;
                int guard = 0;

                // The guard of 131072 steps ends a chain that loops through several clusters,
                // since only a direct self-link is caught below.
                while (outPos < toRead && cluster >= 2 &&
                       cluster <= _clusterCount + 1 && guard++ < 128 * 1024)
                {
                    long remaining = toRead - outPos;
                    long chunk = Math.Min(_bytesPerCluster, remaining);
                    // The last cluster is read only partly, as far as the remaining size, so
                    // result is never overrun.
                    var buf = FAT32Parser.ReadRawBytes(_hDisk, ClusterOffset(cluster), (uint)chunk);
                    if (buf == null) break;
                    Buffer.BlockCopy(buf, 0, result, (int)outPos, buf.Length);
                    outPos += buf.Length;

                    var next = ReadFatEntry(cluster);
                    // uint.MaxValue from a failed FAT read falls in this end-of-chain range, so
                    // the loop stops.
                    if (next >= 0xFFFFFFF8) break;
                    // A deleted or NoFatChain file has no chain: go on with the next cluster in sequence
                    cluster = (next == 0 || next == cluster) ? cluster + 1 : next;
                }

                if (outPos <= 0) return null;
                if (outPos == toRead) return result;
                var trunc = new byte[outPos];
                Buffer.BlockCopy(result, 0, trunc, 0, (int)outPos);
                return trunc;
            }
            catch { return null; }
        }

        /// <summary>
        /// The number of bytes read is the smaller of fileSize and maxBytes; it has no 512 MiB cap
        /// and reads through RecoverFileInternal.
        /// </summary>
        public byte[] PreviewFile(uint firstCluster, long fileSize, int maxBytes)
        {
            if (!_open || firstCluster < 2) return null;
            var toRead = Math.Min(fileSize, maxBytes);
            return RecoverFileInternal(firstCluster, toRead);
        }

        // Read up to toRead bytes following the cluster chain
        private byte[] RecoverFileInternal(uint firstCluster, long toRead)
        {
            // A zero or negative length returns null before any buffer is made.
            if (!_open || firstCluster < 2 || toRead <= 0) return null;
            try
            {
                var result = new byte[toRead];
                long outPos = 0;
                uint cluster = firstCluster;
                int guard = 0;

                while (outPos < toRead && cluster >= 2 &&
                       cluster <= _clusterCount + 1 && guard++ < 128 * 1024)
                {
                    long remaining = toRead - outPos;
                    long chunk = Math.Min(_bytesPerCluster, remaining);
                    var buf = FAT32Parser.ReadRawBytes(_hDisk, ClusterOffset(cluster), (uint)chunk);
                    if (buf == null) break;
                    Buffer.BlockCopy(buf, 0, result, (int)outPos, buf.Length);
                    outPos += buf.Length;

                    var next = ReadFatEntry(cluster);
                    if (next >= 0xFFFFFFF8) break;
                    // A deleted or NoFatChain file has no chain: go on with the next cluster in sequence
                    cluster = (next == 0 || next == cluster) ? cluster + 1 : next;
                }

                if (outPos <= 0) return null;
                if (outPos == toRead) return result;
                var trunc = new byte[outPos];
                Buffer.BlockCopy(result, 0, trunc, 0, (int)outPos);
                return trunc;
            }
            catch { return null; }
        }

        // Read a cluster chain into a byte array; a NoFatChain directory's clusters follow one another
        private byte[] ReadClusterChain(uint startCluster, int maxBytes, bool noFatChain)
        {
            if (startCluster < 2) return null;
            var buffer = new System.Collections.Generic.List<byte[]>();
            long total = 0;
            uint cluster = startCluster;
            int guard = 0;
            // With 4096-byte clusters, a 16 MiB limit gives 4096 + 2 = 4098 clusters, and the
            // guard also caps the count at 65536.
            int maxClusters = (int)(maxBytes / _bytesPerCluster + 2);

            while (cluster >= 2 && cluster <= _clusterCount + 1 &&
                   guard++ < Math.Min(maxClusters, 65536))
            {
                var clusterBuf = new byte[(int)_bytesPerCluster];
                SeekToCluster(cluster);
                ReadFile(_hDisk, clusterBuf, (uint)clusterBuf.Length, out var read, IntPtr.Zero);
                // A short read is kept and ends the chain, as the end of the readable volume has
                // been reached.
                if (read == 0) break;

                if (read < (uint)clusterBuf.Length)
                {
                    var trimmed = new byte[(int)read];
                    Buffer.BlockCopy(clusterBuf, 0, trimmed, 0, (int)read);
                    buffer.Add(trimmed);
                    total += read;
                    break;
                }

                buffer.Add(clusterBuf);
                total += read;
                if (total >= maxBytes) break;

                var next = noFatChain ? cluster + 1 : ReadFatEntry(cluster);
                // Besides end-of-chain values, a link below 2 (a free or damaged entry) also ends
                // a directory read.
                if (next >= 0xFFFFFFF8 || next < 2) break;
                cluster = next;
            }

            if (buffer.Count == 0) return null;
            if (buffer.Count == 1) return buffer[0];

            var result = new byte[total];
            long ofs = 0;
            foreach (var b in buffer) { Buffer.BlockCopy(b, 0, result, (int)ofs, b.Length); ofs += b.Length; }
            return result;
        }

        // ---------------- low-level I/O ----------------

        private bool ReadBootSector()
        {
            var br = new byte[512];
            SeekRaw(0);
            ReadFile(_hDisk, br, 512, out var r, IntPtr.Zero);
            if (r < 512) return false;

            // The file-system name sits at bytes 3 to 10 of the boot sector, after the jump
            // instruction whose first byte is checked next.
            var fsName = System.Text.Encoding.ASCII.GetString(br, 3, 8);
            if (!fsName.StartsWith("EXFAT")) return false;
            if (br[0] != 0xEB) return false;

            // Per the exFAT boot sector layout: FAT offset and cluster heap offset in sectors,
            // cluster count and root directory first cluster.
            _fatOffset = BitConverter.ToUInt32(br, 0x50);
            var chOffset = (ulong)BitConverter.ToUInt32(br, 0x58);
            _clusterCount = BitConverter.ToUInt32(br, 0x5C);
            _rootDirCluster = BitConverter.ToUInt32(br, 0x60);

            byte bps = br[0x6C];
            byte spc = br[0x6D];
            // Both sizes are stored as powers of two; a shift of 9 with a cluster shift of 3 gives
            // 512-byte sectors and 4096-byte clusters.
            if (bps < 9 || bps > 12) return false; // 512-4096 bytes
            if (spc > 25) return false;

            _bytesPerSector = 1u << bps;
            _bytesPerCluster = _bytesPerSector << spc;
            _clusterHeapOffset = chOffset;

            // Basic sanity checks
            if (_rootDirCluster < 2 || _rootDirCluster > _clusterCount + 1) return false;

            _open = true;
            return true;
        }

        private uint ReadFatEntry(uint cluster)
        {
            // Each FAT entry is 4 bytes, indexed by cluster number from the start of the FAT, so
            // cluster 5 is at FAT start + 20 bytes.
            var offset = (long)_fatOffset * _bytesPerSector + cluster * 4L;
            var buf = FAT32Parser.ReadRawBytes(_hDisk, offset, 4);
            if (buf == null) return uint.MaxValue;
            return BitConverter.ToUInt32(buf, 0);
        }

        private void SeekToCluster(uint cluster) => SeekRaw(ClusterOffset(cluster));

        /// <summary>
        /// Cluster 2 is the first cluster of the heap; with the heap at sector 2048, 512-byte
        /// sectors and 4096-byte clusters, cluster 5 sits at 1048576 + 3 * 4096 = 1060864 bytes.
        /// </summary>
        private long ClusterOffset(uint cluster) =>
            (long)_clusterHeapOffset * _bytesPerSector + ((long)(cluster - 2)) * _bytesPerCluster;

        /// <summary>
        /// Move method 0 is FILE_BEGIN, so the offset counts from the start of the volume.
        /// </summary>
        private void SeekRaw(long offset) => SetFilePointerEx(_hDisk, offset, out _, 0);

        /// <summary>
        /// Decodes the packed exFAT timestamp: 7-bit year from 1980, 4-bit month, 5-bit day, 5-bit
        /// hour, 6-bit minute and seconds in 2-second steps, so a field of 29 gives 58 seconds.
        /// </summary>
        private static DateTime ExFatTimestamp(uint ts)
        {
            if (ts == 0) return DateTime.MinValue;
            try
            {
                int year = ((int)(ts >> 25) & 0x7F) + 1980;
                int month = ((int)(ts >> 21) & 0x0F);
                int day = ((int)(ts >> 16) & 0x1F);
                int hour = ((int)(ts >> 11) & 0x1F);
                int min = ((int)(ts >> 5) & 0x3F);
                int sec = ((int)(ts & 0x1F)) * 2;
                // Out-of-range months or days give DateTime.MinValue; a day too large for its
                // month fails in the DateTime constructor and is caught below.
                if (month < 1 || month > 12 || day < 1 || day > 31) return DateTime.MinValue;
                return new DateTime(year, month, day, hour, min, Math.Min(sec, 59));
            }
            catch { return DateTime.MinValue; }
        }

        private static bool IsMedia(string ext) =>
            PhotoExts.Contains(ext) || VideoExts.Contains(ext) || AudioExts.Contains(ext);

        /// <summary>
        /// Photo is checked first, so an extension in more than one set would count as a photo;
        /// "File" is returned only for extensions IsMedia rejects.
        /// </summary>
        private static string GetFileType(string ext)
        {
            if (PhotoExts.Contains(ext)) return "Photo";
            if (VideoExts.Contains(ext)) return "Video";
            if (AudioExts.Contains(ext)) return "Audio";
            return "File";
        }

        private static void Report(IProgress<ScanProgressInfo> p, int pct,
            string phase, string file, int found)
        {
            // A null progress sink is allowed, so callers can scan without reporting.
            if (p == null) return;
            if (pct < 0) pct = 0;
            p.Report(new ScanProgressInfo { Percent = pct, Phase = phase, CurrentFile = file, FilesFound = found });
        }

        public void Dispose()
        {
            // Clearing _open before closing the handle makes later calls return empty instead of
            // using a closed handle.
            _open = false;
            if (_hDisk != INVALID_HANDLE) { try { CloseHandle(_hDisk); } catch { } _hDisk = INVALID_HANDLE; }
        }

        // ---------------- entry parsing ----------------

        private sealed class ExFatEntry
        {
            public string Name;
            public ushort Attributes;
            public uint FirstCluster;
            public long DataLength;
            /// <summary>
            /// Set from stream flag bit 1; when true the clusters are contiguous and the FAT is not
            /// used for this file or directory.
            /// </summary>
            public bool NoFatChain;
            public DateTime ModifiedTime;
        }
    }
}
