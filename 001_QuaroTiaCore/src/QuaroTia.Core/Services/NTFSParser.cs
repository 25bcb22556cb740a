/*
 * Lists deleted folders and media files on an NTFS volume and reads a chosen file's bytes back
 * from its MFT record. ParseMFTForDeletedFiles opens a Volume, which reads the boot sector and the
 * $MFT data runs. A first pass parses every record into a dictionary keyed by record number. A
 * second pass turns records without the in-use flag into ScanResults whose FullPath begins "[NTFS
 * $MFT:N]". RecoverNTFSFile parses N from that prefix, reopens the volume, finds the record
 * through MftOffset and copies its unnamed $DATA. Each public call opens and disposes its own
 * Volume, so nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using QuaroTia.Core.Models;
using static QuaroTia.Core.Services.FAT32Parser;

namespace QuaroTia.Core.Services
{
    /// <summary>
    /// Finds deleted files on an NTFS volume by reading the $MFT: a FILE record whose
    /// in-use flag is clear is deleted; its $FILE_NAME gives name and parent, its $DATA the bytes.
    /// </summary>
    public static class NTFSParser
    {
        // Volume access goes through FAT32Parser's kernel32 calls and aligned reads

        private const uint ATTR_FILE_NAME = 0x30;
        private const uint ATTR_DATA = 0x80;
        private const uint ATTR_END = 0xFFFFFFFF;
        private const ushort FLAG_IN_USE = 0x01;
        private const ushort FLAG_DIRECTORY = 0x02;
        /// <summary>
        /// Record 5 is the NTFS root directory; BuildPath stops climbing when it reaches it.
        /// </summary>
        private const long ROOT_RECORD = 5;
        /// <summary>
        /// The record number between this prefix and "]" is what RecoverNTFSFile later reads back,
        /// e.g. "[NTFS $MFT:1234]Photos\photo.jpg".
        /// </summary>
        private const string PathPrefix = "[NTFS $MFT:";

        // ══════════════════════════════════════════════════════════════════
        // PUBLIC: ParseMFTForDeletedFiles
        // ══════════════════════════════════════════════════════════════════

        public static List<ScanResult> ParseMFTForDeletedFiles(string drive, IProgress<ScanProgressInfo> progress, CancellationToken ct)
        {
            var results = new List<ScanResult>();
            // Volume.Open returns null if the device will not open or the boot sector is not NTFS.
            using (var vol = Volume.Open(drive))
            {
                if (vol == null) return results;

                // Pass 1: name, parent and flags of every record, so that paths can be built
                long total = vol.MftSize / vol.RecordSize;
                var records = new Dictionary<long, RecordInfo>();
                // Record numbers are positions in the $MFT runs read in order; the number advances
                // for every slot, including those ParseRecord rejects.
                long number = 0;
                foreach (var run in vol.MftRuns)
                {
                    long runBytes = run.Length * vol.ClusterSize;
                    for (long done = 0; done < runBytes && number < total; )
                    {
                        if (ct.IsCancellationRequested) return results;
                        // Reads at most 256 records at a time, e.g. 256 KiB with 1024-byte
                        // records.
                        int chunk = (int)Math.Min(runBytes - done, 256L * vol.RecordSize);
                        byte[] data = vol.Read(run.Lcn * vol.ClusterSize + done, chunk);
                        // A failed read abandons the rest of this run and moves to the next run.
                        if (data == null) break;
                        for (int off = 0; off + vol.RecordSize <= data.Length && number < total; off += vol.RecordSize, number++)
                        {
                            var info = ParseRecord(data, off, vol.RecordSize);
                            if (info != null) records[number] = info;
                        }
                        done += chunk;
                        // Pass 1 covers 0–90 percent: record 50,000 of 100,000 reports 45.
                        Report(progress, (int)(number * 90 / Math.Max(1, total)), $"NTFS: reading MFT record {number:N0} of {total:N0}", records.Count);
                    }
                }

                // Pass 2: deleted directories and deleted media files
                foreach (var kv in records)
                {
                    // Cancelling here still returns the entries gathered so far, with the final
                    // 100 percent report.
                    if (ct.IsCancellationRequested) break;
                    var r = kv.Value;
                    if (r.InUse) continue;

                    string ext = Path.GetExtension(r.Name).TrimStart('.').ToUpperInvariant();
                    if (!r.IsDirectory && !FAT32Parser.IsMediaFile(ext)) continue;

                    // Size comes from $DATA; the status is fixed and no integrity check is made
                    // for NTFS entries.
                    results.Add(new ScanResult
                    {
                        Name = r.Name,
                        Type = r.IsDirectory ? "Folder" : FAT32Parser.GetFileType(ext),
                        Size = r.Size,
                        FullPath = PathPrefix + kv.Key + "]" + BuildPath(records, kv.Key),
                        LastModified = r.Modified,
                        IsDeleted = true,
                        IsDirectory = r.IsDirectory,
                        Status = "Deleted - Recoverable",
                        FileSystem = "NTFS",
                        DriveLetter = vol.Letter,
                    });
                }
            }

            Report(progress, 100, $"NTFS: {results.Count} deleted entries found", results.Count);
            return results;
        }

        // ══════════════════════════════════════════════════════════════════
        // PUBLIC: RecoverNTFSFile — "[NTFS $MFT:N]…" → the bytes of record N's $DATA
        // ══════════════════════════════════════════════════════════════════

        public static byte[] RecoverNTFSFile(string driveLetter, string sourcePath, long size)
        {
            try
            {
                // Only paths produced by ParseMFTForDeletedFiles are accepted.
                if (sourcePath == null || !sourcePath.StartsWith(PathPrefix)) return null;
                int close = sourcePath.IndexOf(']');
                // The text between the prefix and the first "]" must parse as the record number.
                if (close < 0 || !long.TryParse(sourcePath.Substring(PathPrefix.Length, close - PathPrefix.Length), out long number))
                    return null;

                using (var vol = Volume.Open(driveLetter))
                {
                    if (vol == null) return null;
                    long offset = vol.MftOffset(number);
                    byte[] rec = offset < 0 ? null : vol.Read(offset, vol.RecordSize);
                    // The record must carry a "FILE" signature-independent fix-up array that
                    // validates; otherwise nothing is returned.
                    if (rec == null || !ApplyFixups(rec, 0, vol.RecordSize)) return null;

                    // Only the unnamed data stream is recovered.
                    int attr = FindAttribute(rec, 0, vol.RecordSize, ATTR_DATA);
                    if (attr < 0) return null;

                    // Byte 8 of an attribute is the non-resident flag; when it is 0 the bytes sit
                    // inside the record, with the length at 0x10 and the value offset at 0x14.
                    if (rec[attr + 8] == 0)
                    {
                        int len = (int)Math.Min(BitConverter.ToUInt32(rec, attr + 0x10), size);
                        var data = new byte[len];
                        Buffer.BlockCopy(rec, attr + BitConverter.ToUInt16(rec, attr + 0x14), data, 0, len);
                        return data;
                    }

                    // Non-resident: the real size is at 0x30. The mapping pairs start at the
                    // offset held at 0x20 and end at the attribute's end, whose length is at
                    // offset 4.
                    long want = Math.Min(size, (long)BitConverter.ToUInt64(rec, attr + 0x30));
                    using (var output = new MemoryStream())
                    {
                        foreach (var run in DecodeRuns(rec, attr + BitConverter.ToUInt16(rec, attr + 0x20), attr + (int)BitConverter.ToUInt32(rec, attr + 4)))
                        {
                            // Each run is cut to what is still wanted. With 4096-byte clusters, a
                            // 3-cluster run and 10000 bytes wanted, 10000 bytes are read and the
                            // next run breaks the loop.
                            long bytes = Math.Min(run.Length * vol.ClusterSize, want - output.Length);
                            if (bytes <= 0) break;
                            // A sparse run (no LCN) reads as zeros
                            byte[] part = run.Lcn < 0 ? new byte[bytes] : vol.Read(run.Lcn * vol.ClusterSize, (int)bytes);
                            // A single failed read discards the whole file.
                            if (part == null) return null;
                            output.Write(part, 0, part.Length);
                        }
                        return output.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Log("RecoverNTFSFile error: " + ex.Message);
                return null;
            }
        }

        // ══════════════════════════════════════════════════════════════════
        // MFT RECORDS
        // ══════════════════════════════════════════════════════════════════

        private sealed class RecordInfo
        {
            public string Name;
            public long Parent;
            public bool InUse;
            public bool IsDirectory;
            public long Size;
            public DateTime Modified;
        }

        private struct DataRun
        {
            public long Lcn;      // -1 for a sparse run
            public long Length;   // clusters
        }

        /// <summary>
        /// Returns the name, parent, flags, modification time and data size of a base FILE record,
        /// or null if it is not one. Fix-ups are applied in place, so the caller's buffer changes.
        /// </summary>
        private static RecordInfo ParseRecord(byte[] buf, int off, int recordSize)
        {
            // A slot without the "FILE" signature is unused or damaged.
            if (buf[off] != 'F' || buf[off + 1] != 'I' || buf[off + 2] != 'L' || buf[off + 3] != 'E') return null;
            if (BitConverter.ToUInt64(buf, off + 0x20) != 0) return null;   // extension record of another file
            if (!ApplyFixups(buf, off, recordSize)) return null;

            ushort flags = BitConverter.ToUInt16(buf, off + 0x16);
            var info = new RecordInfo { InUse = (flags & FLAG_IN_USE) != 0, IsDirectory = (flags & FLAG_DIRECTORY) != 0 };

            int end = off + recordSize;
            // The first attribute's offset is held at 0x14; attributes follow end to end until the
            // 0xFFFFFFFF marker.
            int attr = off + BitConverter.ToUInt16(buf, off + 0x14);
            byte bestNamespace = 0xFF;
            while (attr + 16 <= end)
            {
                uint type = BitConverter.ToUInt32(buf, attr);
                int len = (int)BitConverter.ToUInt32(buf, attr + 4);
                // A zero or overlong length would loop forever or run past the record, so parsing
                // stops there.
                if (type == ATTR_END || len <= 0 || attr + len > end) break;

                bool resident = buf[attr + 8] == 0;
                if (type == ATTR_FILE_NAME && resident)
                {
                    int v = attr + BitConverter.ToUInt16(buf, attr + 0x14);
                    // The namespace byte 2 marks a DOS-only short name.
                    byte nameSpace = buf[v + 0x41];
                    // Prefer the Win32/POSIX name over the DOS 8.3 one
                    if (info.Name == null || (bestNamespace == 2 && nameSpace != 2))
                    {
                        bestNamespace = nameSpace;
                        // The low 48 bits are the parent's record number; the top 16 are its
                        // sequence number.
                        info.Parent = (long)(BitConverter.ToUInt64(buf, v) & 0xFFFFFFFFFFFFUL);
                        info.Modified = FromFileTime(BitConverter.ToInt64(buf, v + 0x10));
                        // The name length at 0x40 is in UTF-16 characters, hence ×2 bytes from
                        // 0x42.
                        info.Name = Encoding.Unicode.GetString(buf, v + 0x42, buf[v + 0x40] * 2);
                    }
                }
                else if (type == ATTR_DATA && buf[attr + 9] == 0)
                {
                    info.Size = resident
                        ? BitConverter.ToUInt32(buf, attr + 0x10)
                        : (long)BitConverter.ToUInt64(buf, attr + 0x30);
                }
                attr += len;
            }
            // Records without a resident $FILE_NAME are dropped.
            return info.Name == null ? null : info;
        }

        // Update-sequence fix-ups: the last two bytes of every 512-byte stride hold the
        // sequence number; the real bytes are kept in the update-sequence array.
        private static bool ApplyFixups(byte[] buf, int off, int recordSize)
        {
            // The array's first word is the sequence number, so usaCount−1 strides are fixed. A
            // 1024-byte record has usaCount 3 and checks bytes 510 and 1022.
            int usaOffset = BitConverter.ToUInt16(buf, off + 4);
            int usaCount = BitConverter.ToUInt16(buf, off + 6);
            if (usaCount < 2 || usaOffset + usaCount * 2 > recordSize) return false;
            for (int i = 1; i < usaCount; i++)
            {
                int pos = off + i * 512 - 2;
                if (pos + 2 > off + recordSize) break;
                // A stride end that does not match the sequence number means an incomplete write,
                // and the record is rejected.
                if (buf[pos] != buf[off + usaOffset] || buf[pos + 1] != buf[off + usaOffset + 1]) return false;
                // Puts back the real bytes kept in the array.
                buf[pos] = buf[off + usaOffset + i * 2];
                buf[pos + 1] = buf[off + usaOffset + i * 2 + 1];
            }
            return true;
        }

        // Offset of the first unnamed attribute of this type, -1 when there is none
        private static int FindAttribute(byte[] rec, int off, int recordSize, uint wanted)
        {
            int attr = off + BitConverter.ToUInt16(rec, off + 0x14);
            while (attr + 16 <= off + recordSize)
            {
                uint type = BitConverter.ToUInt32(rec, attr);
                int len = (int)BitConverter.ToUInt32(rec, attr + 4);
                if (type == ATTR_END || len <= 0) break;
                // Byte 9 is the name length; 0 means unnamed.
                if (type == wanted && rec[attr + 9] == 0) return attr;
                attr += len;
            }
            return -1;
        }

        /// <summary>
        /// Decodes mapping pairs into absolute runs. Header 0x21 with bytes 10 00 04 means a 1-byte
        /// length of 16 clusters and a 2-byte offset of 0x0400, a run at LCN 1024.
        /// </summary>
        private static List<DataRun> DecodeRuns(byte[] rec, int pos, int end)
        {
            var runs = new List<DataRun>();
            long lcn = 0;
            while (pos < end && rec[pos] != 0)
            {
                // The low nibble is the count of length bytes; the high nibble is the count of
                // offset bytes.
                int lenBytes = rec[pos] & 0x0F;
                int offBytes = rec[pos] >> 4;
                pos++;
                long length = 0;
                for (int i = 0; i < lenBytes; i++) length |= (long)rec[pos + i] << (8 * i);
                pos += lenBytes;
                // No offset bytes means a sparse run; the running LCN is left unchanged.
                if (offBytes == 0)
                {
                    runs.Add(new DataRun { Lcn = -1, Length = length });
                    continue;
                }
                long delta = 0;
                for (int i = 0; i < offBytes; i++) delta |= (long)rec[pos + i] << (8 * i);
                // Sign-extends the top byte: a 1-byte offset 0xF0 is 240 − 256 = −16 clusters.
                if ((rec[pos + offBytes - 1] & 0x80) != 0) delta -= 1L << (8 * offBytes);   // signed
                pos += offBytes;
                // Each offset is relative to the previous non-sparse run's LCN.
                lcn += delta;
                runs.Add(new DataRun { Lcn = lcn, Length = length });
            }
            return runs;
        }

        // "Photos\Private\photo.jpg" — names up the parent chain to the root record
        private static string BuildPath(Dictionary<long, RecordInfo> records, long number)
        {
            var parts = new List<string>();
            long cur = number;
            // Stops at the root, at a parent not in the dictionary, or after 256 steps so a parent
            // loop cannot run forever.
            for (int depth = 0; depth < 256 && cur != ROOT_RECORD && records.TryGetValue(cur, out var r); depth++)
            {
                parts.Add(r.Name);
                cur = r.Parent;
            }
            parts.Reverse();
            // The result has no leading backslash and includes the record's own name.
            return string.Join("\\", parts);
        }

        private static DateTime FromFileTime(long ft)
        {
            // DateTime.FromFileTime throws on negative or out-of-range values; those become
            // DateTime.MinValue.
            try { return DateTime.FromFileTime(ft); }
            catch { return DateTime.MinValue; }
        }

        private static void Report(IProgress<ScanProgressInfo> p, int pct, string phase, int found)
            => p?.Report(new ScanProgressInfo { Percent = pct, Phase = phase, FilesFound = found });

        private static void Log(string msg) => Debug.WriteLine("[NTFS] " + msg);

        // ══════════════════════════════════════════════════════════════════
        // VOLUME: boot sector, $MFT runs and aligned raw reads
        // ══════════════════════════════════════════════════════════════════

        private sealed class Volume : IDisposable
        {
            private IntPtr _hDisk;
            public string Letter;
            public int ClusterSize;
            public int RecordSize;
            public long MftSize;
            /// <summary>
            /// Runs of the $MFT itself, in order; MftOffset and pass 1 both read records through
            /// them.
            /// </summary>
            public List<DataRun> MftRuns;

            public static Volume Open(string drive)
            {
                var letter = drive.TrimEnd('\\').TrimEnd(':');
                IntPtr h = CreateFile($"\\\\.\\{letter}:", GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
                    IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_NO_BUFFERING, IntPtr.Zero);
                if (h == INVALID_HANDLE_VALUE)
                {
                    Log($"Failed to open {letter}:, Win32={Marshal.GetLastWin32Error()}");
                    return null;
                }

                var vol = new Volume { _hDisk = h, Letter = letter };
                // A volume that fails ReadBoot is disposed here, so callers only see null.
                if (vol.ReadBoot()) return vol;
                vol.Dispose();
                return null;
            }

            private bool ReadBoot()
            {
                byte[] boot = Read(0, 512);
                // The OEM ID at offset 3 must be "NTFS" padded with spaces.
                if (boot == null || Encoding.ASCII.GetString(boot, 3, 8) != "NTFS    ") return false;

                int bytesPerSector = BitConverter.ToUInt16(boot, 0x0B);
                int spc = boot[0x0D];
                // Values above 0x80 encode a power of two: 0xF4 gives 2^12 sectors per cluster.
                if (spc > 0x80) spc = 1 << (256 - spc);
                ClusterSize = bytesPerSector * spc;
                sbyte perRecord = (sbyte)boot[0x40];
                // A negative value means 2^−n bytes per record (0xF6 gives 1024); a positive one
                // counts clusters.
                RecordSize = perRecord < 0 ? 1 << -perRecord : perRecord * ClusterSize;
                if (ClusterSize <= 0 || RecordSize < 512) return false;

                // $MFT's own record (record 0) holds the runs of the whole table
                long mftStart = (long)BitConverter.ToUInt64(boot, 0x30) * ClusterSize;
                byte[] rec = Read(mftStart, RecordSize);
                if (rec == null || !ApplyFixups(rec, 0, RecordSize)) return false;
                int attr = FindAttribute(rec, 0, RecordSize, ATTR_DATA);
                // $MFT's data must be non-resident, because its runs are what locate every other
                // record.
                if (attr < 0 || rec[attr + 8] == 0) return false;

                MftSize = (long)BitConverter.ToUInt64(rec, attr + 0x30);
                MftRuns = DecodeRuns(rec, attr + BitConverter.ToUInt16(rec, attr + 0x20), attr + (int)BitConverter.ToUInt32(rec, attr + 4));
                return MftRuns.Count > 0;
            }

            /// <summary>Volume offset of MFT record N, -1 when it lies outside the table.</summary>
            public long MftOffset(long number)
            {
                // Maps a record number through the runs. With 1024-byte records, 4096-byte
                // clusters and an 8-cluster first run (32 records), record 40 lies 8192 bytes into
                // the second run.
                long pos = number * RecordSize;
                foreach (var run in MftRuns)
                {
                    long runBytes = run.Length * ClusterSize;
                    if (pos < runBytes) return run.Lcn * ClusterSize + pos;
                    pos -= runBytes;
                }
                return -1;
            }

            public byte[] Read(long byteOffset, int count) => ReadRawBytes(_hDisk, byteOffset, (uint)count);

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
}
