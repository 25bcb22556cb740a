/*
 * Finds deleted media files and folders on a FAT12 or FAT16 volume opened as a raw device, and
 * reads a chosen file's bytes back. Open must succeed before anything else works. It reads the
 * boot sector, works out the byte offsets of the first FAT, the fixed root directory and the data
 * area, and loads that FAT into _fat. FindDeletedFiles reads the root directory and recurses
 * through ProcessDirBuffer and ParseDeletedEntry. All of these share one visited set of directory
 * start clusters, so no start cluster is walked twice. RecoverFile takes a first cluster and size
 * from a result and follows _fat, or the next sequential cluster where the link is zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using QuaroTia.Core.Models;
using static QuaroTia.Core.Services.FAT32Parser;

namespace QuaroTia.Core.Services
{
    public class FAT1216Parser : IDisposable
    {
        // Volume access goes through FAT32Parser's kernel32 calls and aligned reads;
        // directory entries are read with its attribute and deleted-marker constants

        // FAT entries are kept on the FAT32 scale: end-of-chain is 0x0FFFFFF8 and above
        private const uint END_OF_CHAIN = 0x0FFFFFF8;

        // ══════════════════════════════════════════════════════════════════
        // State
        // ══════════════════════════════════════════════════════════════════

        private IntPtr _hDisk = INVALID_HANDLE_VALUE;
        /// <summary>
        /// Set only as the last step of a successful Open; FindDeletedFiles and RecoverFile return
        /// empty or null while it is false.
        /// </summary>
        private bool _isValid;
        private uint _bytesPerCluster;
        /// <summary>
        /// Absolute byte offsets on the volume: the root directory sits after all FAT copies, and
        /// the data area (cluster 2) sits after the root directory.
        /// </summary>
        private long _rootDirStartByte;
        private uint _rootDirBytes;
        private long _dataStartByte;
        /// <summary>
        /// Stays empty if LoadFAT cannot read the table; CheckIntegrity then scores 50 and
        /// GetNextCluster reports end-of-chain for every cluster.
        /// </summary>
        private uint[] _fat = new uint[0];
        /// <summary>
        /// Exclusive upper bound: data clusters are numbered from 2, so a volume with N clusters
        /// uses 2 .. N+1.
        /// </summary>
        private uint _maxValidCluster;
        private string _driveLetter;

        /// <summary>
        /// Also the log prefix, so messages logged before Open show "FAT16".
        /// </summary>
        private string _fileSystem = "FAT16";

        // ══════════════════════════════════════════════════════════════════
        // Open / Close
        // ══════════════════════════════════════════════════════════════════

        public bool Open(string driveLetter)
        {
            try
            {
                // Accepts "E", "E:" or "E:\" and reduces each to "E" for the device path "\\.\E:".
                var letter = driveLetter.TrimEnd('\\').TrimEnd(':');
                var path = $"\\\\.\\{letter}:";

                // Sharing read and write lets a mounted, in-use volume be opened; if a later check
                // fails, the handle stays open until Dispose.
                _hDisk = CreateFile(path, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
                    IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_NO_BUFFERING, IntPtr.Zero);
                if (_hDisk == INVALID_HANDLE_VALUE)
                {
                    Log($"Failed to open {path}, Win32={Marshal.GetLastWin32Error()}");
                    return false;
                }

                var boot = ReadRawBytes(0, 512);
                // Bytes 510–511 must hold the 0x55 0xAA boot signature.
                if (boot == null || boot[510] != 0x55 || boot[511] != 0xAA)
                {
                    Log("Invalid boot sector signature");
                    return false;
                }

                ushort bytesPerSector = BitConverter.ToUInt16(boot, 11);
                byte sectorsPerCluster = boot[13];
                ushort reservedSectors = BitConverter.ToUInt16(boot, 14);
                byte numberOfFATs = boot[16];
                ushort rootEntryCount = BitConverter.ToUInt16(boot, 17);
                // A zero 16-bit total sector count means the 32-bit count at offset 32 is used
                // instead.
                uint totalSectors = BitConverter.ToUInt16(boot, 19);
                if (totalSectors == 0) totalSectors = BitConverter.ToUInt32(boot, 32);
                ushort sectorsPerFAT = BitConverter.ToUInt16(boot, 22);

                // FAT32 keeps a zero 16-bit FAT size and no fixed root directory
                if (bytesPerSector == 0 || sectorsPerCluster == 0 || sectorsPerFAT == 0 || rootEntryCount == 0)
                {
                    Log("Not a FAT12/FAT16 volume");
                    return false;
                }

                // Example: 512-byte sectors, 4 per cluster, 1 reserved, 2 FATs of 200 sectors and
                // 512 root entries give 2048 bytes per cluster, a 16384-byte root (32 sectors) at
                // byte 205312, and data from byte 221696.
                _bytesPerCluster = (uint)bytesPerSector * sectorsPerCluster;
                _rootDirBytes = (uint)rootEntryCount * 32;
                // Rounded up to whole sectors, since the data area starts on a sector boundary.
                uint rootDirSectors = (_rootDirBytes + bytesPerSector - 1u) / bytesPerSector;
                long fatStartByte = (long)reservedSectors * bytesPerSector;
                _rootDirStartByte = fatStartByte + (long)numberOfFATs * sectorsPerFAT * bytesPerSector;
                _dataStartByte = _rootDirStartByte + (long)rootDirSectors * bytesPerSector;

                // With the example above and 100000 total sectors: 100000 − 1 − 400 − 32 = 99567
                // data sectors, or 24891 clusters, which is FAT16.
                uint dataSectors = totalSectors - reservedSectors - (uint)numberOfFATs * sectorsPerFAT - rootDirSectors;
                uint totalClusters = dataSectors / sectorsPerCluster;
                // The FAT type is set by cluster count alone: under 4085 is FAT12, under 65525 is
                // FAT16, and anything larger is rejected here.
                if (totalClusters >= 65525)
                {
                    Log("Cluster count says FAT32");
                    return false;
                }
                _fileSystem = totalClusters < 4085 ? "FAT12" : "FAT16";
                _maxValidCluster = totalClusters + 2;

                // Must follow the type and _maxValidCluster assignments, because LoadFAT reads
                // both.
                LoadFAT(fatStartByte, (uint)sectorsPerFAT * bytesPerSector);

                _driveLetter = letter;
                _isValid = true;
                Log($"Opened {driveLetter} — {_fileSystem} bpc={_bytesPerCluster} clusters={totalClusters}");
                return true;
            }
            catch (Exception ex)
            {
                Log("Open error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Decodes the first FAT copy into one uint per cluster, capped at _maxValidCluster entries
        /// or as many as the bytes hold (1.5 bytes each for FAT12, 2 for FAT16).
        /// </summary>
        private void LoadFAT(long fatStartByte, uint fatBytes)
        {
            byte[] raw = ReadRawBytes(fatStartByte, fatBytes);
            if (raw == null) return;

            bool fat12 = _fileSystem == "FAT12";
            uint entries = Math.Min(_maxValidCluster, fat12 ? (uint)(raw.Length * 2 / 3) : (uint)(raw.Length / 2));
            _fat = new uint[entries];
            for (uint n = 0; n < entries; n++)
            {
                uint val;
                if (fat12)
                {
                    // FAT12 entry n starts at byte n·1.5 rounded down. Entry 2 is the low 12 bits
                    // of bytes 3–4; entry 3 is the high 12 bits of bytes 4–5.
                    int pos = (int)(n + n / 2);
                    // A short buffer ends decoding early, and the remaining entries stay 0,
                    // meaning free.
                    if (pos + 1 >= raw.Length) break;
                    ushort pair = BitConverter.ToUInt16(raw, pos);
                    val = (n & 1) != 0 ? (uint)(pair >> 4) : (uint)(pair & 0x0FFF);
                    // Widens bad and end-of-chain markers to the FAT32 scale. For example, 0xFFF
                    // becomes 0x0FFFFFFF, so one END_OF_CHAIN comparison serves every FAT type.
                    if (val >= 0xFF7) val |= 0x0FFFF000;
                }
                else
                {
                    val = BitConverter.ToUInt16(raw, (int)n * 2);
                    if (val >= 0xFFF7) val |= 0x0FFF0000;
                }
                _fat[n] = val;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // PUBLIC: FindDeletedFiles
        // Walks the fixed root directory and every live subdirectory,
        // collecting deleted media entries and deleted directories.
        // ══════════════════════════════════════════════════════════════════
        public List<ScanResult> FindDeletedFiles(string driveLetter, IProgress<ScanProgressInfo> progress, CancellationToken ct)
        {
            var results = new List<ScanResult>();
            // Open must have succeeded; otherwise the result is an empty list.
            if (!_isValid) { Log("Not valid — aborting"); return results; }

            // Shared by the whole recursive walk so that directory chains that loop or cross link
            // are entered once.
            var visited = new HashSet<uint>();
            try
            {
                // The FAT12/16 root is a fixed region read in one piece, not a cluster chain.
                byte[] root = ReadRawBytes(_rootDirStartByte, _rootDirBytes);
                if (root != null)
                    ProcessDirBuffer(root, "\\", results, visited, progress, ct, deletedContext: false);
            }
            catch (Exception ex) { Log("Scan error: " + ex.Message); }

            // The result list is returned even if the walk threw or was cancelled part way.
            Report(progress, 100, $"{_fileSystem}: {results.Count} deleted entries found", results.Count);
            return results;
        }

        private void ProcessDirBuffer(byte[] dirData, string path, List<ScanResult> results, HashSet<uint> visited,
            IProgress<ScanProgressInfo> progress, CancellationToken ct, bool deletedContext)
        {
            // Reports 0 percent with the current path; the percentage reaches 100 only in
            // FindDeletedFiles' final report.
            Report(progress, 0, $"{_fileSystem}: {path}", results.Count);

            // Steps through 32-byte directory entries; a trailing partial entry is ignored.
            for (int off = 0; off + 32 <= dirData.Length; off += 32)
            {
                if (ct.IsCancellationRequested) return;

                byte firstByte = dirData[off];
                // A first byte of 0x00 marks the end of used entries, so nothing after it is read.
                if (firstByte == 0x00) break;

                byte attr = dirData[off + 11];
                // Long-name slots are skipped here; FileNameOf reads them back from the short
                // entry that follows them.
                if ((attr & 0x3F) == ATTR_LFN) continue;
                // Skips "." and "..", which would otherwise lead back into the same directory or
                // its parent.
                if (firstByte == '.') continue;

                bool isDir = (attr & ATTR_DIRECTORY) != 0 && (attr & ATTR_VOLUME_ID) == 0;
                // Only the low 16 bits of the start cluster exist on FAT12/16, at entry offset 26.
                uint cluster = BitConverter.ToUInt16(dirData, off + 26);

                // Inside a deleted directory, every remaining entry goes to ParseDeletedEntry,
                // whether or not it carries the deleted marker.
                if (firstByte == DELETED_MARKER || deletedContext)
                {
                    ParseDeletedEntry(dirData, off, isDir, cluster, path, results, visited, progress, ct);
                    continue;
                }

                // Live subdirectory — walk its chain to find deleted children
                if (isDir && cluster >= 2 && visited.Add(cluster))
                {
                    // A live directory's chain is still intact in the FAT, so it is followed
                    // without the deleted-chain limit.
                    byte[] sub = ReadChain(cluster, deleted: false);
                    if (sub != null)
                        ProcessDirBuffer(sub, path + FileNameOf(dirData, off, isDir) + "\\", results, visited, progress, ct, false);
                }
            }
        }

        /// <summary>
        /// Adds one ScanResult for a deleted folder or a deleted file whose extension IsMediaFile
        /// accepts; a folder's contents are then scanned as deleted too.
        /// </summary>
        private void ParseDeletedEntry(byte[] dirData, int offset, bool isDir, uint cluster, string path,
            List<ScanResult> results, HashSet<uint> visited, IProgress<ScanProgressInfo> progress, CancellationToken ct)
        {
            try
            {
                if ((dirData[offset + 11] & ATTR_VOLUME_ID) != 0) return;

                string fileName = FileNameOf(dirData, offset, isDir);
                if (string.IsNullOrWhiteSpace(fileName)) return;

                string ext = isDir ? "" : Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant();
                // Folders are kept regardless of name; files must have a media extension.
                if (!isDir && !FAT32Parser.IsMediaFile(ext)) return;

                uint fSize = BitConverter.ToUInt32(dirData, offset + 28);
                // Passes the entry's words at offsets 24 and 22 to FATToDateTime.
                DateTime modified = FAT32Parser.FATToDateTime(
                    BitConverter.ToUInt16(dirData, offset + 24), BitConverter.ToUInt16(dirData, offset + 22));
                // A folder's size field is normally 0, so it is scored as if it filled one
                // cluster.
                int integrity = CheckIntegrity(cluster, isDir ? _bytesPerCluster : fSize);
                // The root path "\" trims to "", so a root entry gets the path "\NAME".
                string fullPath = path.TrimEnd('\\') + "\\" + fileName;

                results.Add(new ScanResult
                {
                    Name = fileName,
                    Type = isDir ? "Folder" : FAT32Parser.GetFileType(ext),
                    Size = fSize,
                    FullPath = fullPath,
                    LastModified = modified,
                    IsDeleted = true,
                    Status = integrity >= 80 ? "Deleted - Recoverable" :
                             integrity >= 40 ? "Deleted - Partially Recoverable" : "Deleted - Overwritten",
                    IntegrityScore = integrity,
                    FileSystem = _fileSystem,
                    FirstCluster = cluster,
                    IsDirectory = isDir,
                    FolderPath = path.TrimEnd('\\'),
                    DriveLetter = _driveLetter,
                });

                // Walk into the deleted directory's first cluster
                if (isDir && cluster >= 2 && visited.Add(cluster))
                {
                    // Freed FAT entries are 0, so ReadChain usually stops after this first
                    // cluster.
                    byte[] sub = ReadChain(cluster, deleted: true);
                    if (sub != null)
                        ProcessDirBuffer(sub, fullPath + "\\", results, visited, progress, ct, deletedContext: true);
                }
            }
            catch (Exception ex) { Log($"ParseDeletedEntry error at offset {offset}: {ex.Message}"); }
        }

        // Long name from the LFN slots before the entry, else the 8.3 name
        private static string FileNameOf(byte[] dirData, int offset, bool isDir)
        {
            // Name choice: the long name when ExtractLFN finds one, otherwise the 8.3 name.
            string lfn = FAT32Parser.ExtractLFN(dirData, offset);
            if (!string.IsNullOrWhiteSpace(lfn)) return lfn;

            byte[] nb = new byte[11];
            Array.Copy(dirData, offset, nb, 0, 11);
            // Deletion overwrites the first character with the marker, so '_' stands in for it.
            if (nb[0] == DELETED_MARKER) nb[0] = (byte)'_';
            // The 8.3 fields are space padded, which is why both parts are trimmed before joining.
            string base8 = FAT32Parser.CleanName(System.Text.Encoding.ASCII.GetString(nb, 0, 8).TrimEnd());
            string ext3 = FAT32Parser.CleanName(System.Text.Encoding.ASCII.GetString(nb, 8, 3).TrimEnd());
            // Directory names ignore the 3-byte extension field; an empty one becomes
            // "_UNKNOWN_DIR".
            if (isDir) return string.IsNullOrWhiteSpace(base8) ? "_UNKNOWN_DIR" : base8;
            return string.IsNullOrEmpty(ext3) ? base8 : base8 + "." + ext3;
        }

        // ══════════════════════════════════════════════════════════════════
        // HELPERS
        // ══════════════════════════════════════════════════════════════════

        /// <summary>Read a directory's clusters; a deleted directory's chain stops at a freed entry.</summary>
        private byte[] ReadChain(uint startCluster, bool deleted)
        {
            using (var buf = new MemoryStream())
            {
                // Stops the walk on a cluster seen before, so a looping chain ends instead of
                // repeating.
                var seen = new HashSet<uint>();
                uint cur = startCluster;
                while (cur >= 2 && cur < _maxValidCluster && seen.Add(cur))
                {
                    byte[] data = ReadClusterData(cur);
                    if (data == null) break;
                    buf.Write(data, 0, data.Length);
                    uint next = GetNextCluster(cur);
                    // Stops on a free link (0), end-of-chain or bad marker, or after 1024 clusters
                    // for a deleted directory.
                    if (next == 0 || next >= END_OF_CHAIN || (deleted && seen.Count >= 1024)) break;
                    cur = next;
                }
                // Null when the first cluster could not be read or was out of range.
                return buf.Length > 0 ? buf.ToArray() : null;
            }
        }

        /// <summary>
        /// Scores 0–100 by assuming the file occupied consecutive clusters from firstCluster. It
        /// counts how many of those FAT entries are now free or end-of-chain.
        /// </summary>
        private int CheckIntegrity(uint firstCluster, uint dataSize)
        {
            if (firstCluster < 2) return 0;
            if (dataSize == 0) return 100;
            if (_fat.Length == 0) return 50;

            // The cluster count is rounded up, with a minimum of 1. For example, 5000 bytes at
            // 2048 per cluster expects 3; if 2 are free the score is 66, "Partially Recoverable".
            uint expect = Math.Max(1u, (dataSize + _bytesPerCluster - 1) / _bytesPerCluster);
            uint found = 0;
            // At most 10000 clusters are inspected, but the score still divides by the full
            // expected count.
            for (uint i = 0; i < expect && i < 10000; i++)
            {
                uint c = firstCluster + i;
                if (c >= (uint)_fat.Length) break;
                uint val = _fat[c];
                if (val == 0 || val >= END_OF_CHAIN) found++;
            }
            return (int)(found * 100 / expect);
        }

        // ── Full recovery: reads the file's cluster chain ────────────────
        public byte[] RecoverFile(uint firstCluster, uint fileSize)
        {
            // firstCluster below 2 means the entry never owned data.
            if (!_isValid || firstCluster < 2) return null;

            try
            {
                using (var output = new MemoryStream())
                {
                    uint cur = firstCluster;
                    long remaining = fileSize;
                    // Bounds the loop to the clusters the size needs, so a chain that keeps going
                    // cannot read past the file.
                    uint maxHops = Math.Max(1u, (fileSize + _bytesPerCluster - 1) / _bytesPerCluster);

                    for (uint hop = 0; hop < maxHops && remaining > 0; hop++)
                    {
                        // After an end-of-chain link, cur is far above _maxValidCluster, which
                        // ends the loop here.
                        if (cur < 2 || cur >= _maxValidCluster) break;
                        byte[] d = ReadClusterData(cur);
                        if (d == null) break;

                        // Only the needed part of the last cluster is written: 5000 bytes at 2048
                        // per cluster gives 2048, 2048, then 904.
                        int toWrite = (int)Math.Min((long)d.Length, remaining);
                        output.Write(d, 0, toWrite);
                        remaining -= toWrite;

                        uint next = GetNextCluster(cur);
                        // On deleted file chains the FAT entries were freed — take the next sequential cluster
                        cur = (next == 0 || next == cur) ? cur + 1 : next;
                    }

                    // A read that stops early returns the bytes gathered so far, so the result may
                    // be shorter than fileSize.
                    return output.ToArray();
                }
            }
            catch { return null; }
        }

        private byte[] ReadClusterData(uint cluster)
            => ReadRawBytes(_dataStartByte + (long)(cluster - 2) * _bytesPerCluster, _bytesPerCluster);

        private byte[] ReadRawBytes(long byteOffset, uint count) => FAT32Parser.ReadRawBytes(_hDisk, byteOffset, count);

        private uint GetNextCluster(uint cluster)
            => cluster < (uint)_fat.Length ? _fat[cluster] : 0x0FFFFFFF;

        private static void Report(IProgress<ScanProgressInfo> p, int pct, string phase, int found)
            => p?.Report(new ScanProgressInfo { Percent = pct, Phase = phase, FilesFound = found });

        private void Log(string msg) => Debug.WriteLine($"[{_fileSystem}] " + msg);

        public void Dispose()
        {
            // Safe to call more than once; the handle is reset after closing.
            if (_hDisk != INVALID_HANDLE_VALUE)
            {
                CloseHandle(_hDisk);
                _hDisk = INVALID_HANDLE_VALUE;
            }
        }
    }
}
