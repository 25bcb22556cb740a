/*
 * Builds previews for files chosen for recovery and keeps the five most recent results in an
 * in-memory cache keyed by path and first cluster. GetPreview checks the cache first, then
 * BuildPreview routes the request by path marker and media type. Photos come back as an in-memory
 * byte array. A prefix of each video is written to a temporary file. Every other kind gets only a
 * status message. Bytes come from the FAT32 parser when a cluster number and a parser are both
 * given, and otherwise from the file on disk; Dispose clears the cache and deletes the temporary
 * video files.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaroTia.Core.Services
{
    public class PreviewService : IDisposable
    {
        /// <summary>
        /// 20 MiB (20 971 520 bytes); it caps both the photo size that is accepted and the number
        /// of bytes read for it.
        /// </summary>
        private const long PhotoSizeLimit = 20 * 1024 * 1024;
        private readonly List<string> _tempFiles = new List<string>();
        /// <summary>
        /// Holds the newest entry first; a cache hit is returned without being moved, so eviction
        /// drops the entry that was inserted longest ago.
        /// </summary>
        private readonly LinkedList<(string key, PreviewResult result)> _cache = new LinkedList<(string, PreviewResult)>();
        private const int CacheSize = 5;

        public PreviewResult GetPreview(PreviewRequest request, FAT32Parser fat = null)
        {
            if (request == null)
                return NoAccess("No file selected.");

            // A null path becomes empty: "C:\a.jpg" with cluster 0 gives "C:\a.jpg|0", and a
            // cluster-only request gives "|1234".
            string key = (request.Path ?? "") + "|" + request.FirstCluster.ToString();
            foreach (var item in _cache)
                if (item.key == key) return item.result;

            var result = BuildPreview(request, fat);
            // Failed results are cached too, so a repeated request returns the same NotAvailable
            // result without reading again.
            _cache.AddFirst((key, result));
            if (_cache.Count > CacheSize)
                _cache.RemoveLast();
            return result;
        }

        /// <summary>
        /// Drops every cached result, including its image bytes, then requests an optimized
        /// collection of generations 0 and 1.
        /// </summary>
        public void ClearCache() { _cache.Clear(); GC.Collect(1, GCCollectionMode.Optimized); }

        private PreviewResult BuildPreview(PreviewRequest req, FAT32Parser fat)
        {
            if (req.Path != null)
            {
                // Path markers are checked before the media type, so a marked entry never reaches
                // the byte readers.
                if (req.Path.StartsWith("[DELETED FOLDER]"))
                    return new PreviewResult { Status = PreviewStatus.IsFolder, StatusMessage = "Folder — no preview" };
                if (req.Path.StartsWith("[NTFS $MFT:") || req.Path.StartsWith("[USN Journal]"))
                    return new PreviewResult { Status = PreviewStatus.NoDirectAccess, StatusMessage = "Deleted file — preview requires recovery first" };
            }

            if (string.Equals(req.Type, "Audio", StringComparison.OrdinalIgnoreCase))
                return new PreviewResult { Status = PreviewStatus.IsAudio, StatusMessage = "Audio file — no image preview" };

            if (string.Equals(req.Type, "Photo", StringComparison.OrdinalIgnoreCase))
            {
                // Checked against the declared size before any read.
                if (req.Size > PhotoSizeLimit)
                    return new PreviewResult { Status = PreviewStatus.TooLarge, StatusMessage = "File too large for preview" };

                byte[] photoBytes = ReadPhotoBytes(req, fat);
                // Fewer than 64 bytes counts as no data.
                if (photoBytes == null || photoBytes.Length < 64)
                    return NoAccess("Could not read file data.");
                return new PreviewResult { Status = PreviewStatus.Available, ImageData = photoBytes };
            }

            if (string.Equals(req.Type, "Video", StringComparison.OrdinalIgnoreCase))
                return BuildVideoPreview(req, fat);

            return NoAccess("Preview not supported.");
        }

        private PreviewResult BuildVideoPreview(PreviewRequest req, FAT32Parser fat)
        {
            try
            {
                // Reads a quarter of the file but never less than 512 KiB: a 10 MiB video gives
                // 2.5 MiB, and a 1 MiB video gives 512 KiB.
                long prefixSize = Math.Max(req.Size / 4, 512 * 1024);
                byte[] videoBytes = null;

                // Cluster reading takes priority; the size is narrowed to uint and the prefix to
                // int.
                if (req.FirstCluster > 0 && fat != null)
                {
                    videoBytes = fat.PreviewFile(req.FirstCluster, (uint)req.Size,
                        (int)Math.Min(prefixSize, int.MaxValue));
                }
                else if (req.Path != null && File.Exists(req.Path))
                {
                    using (var fs = new FileStream(req.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        int toRead = (int)Math.Min(prefixSize, fs.Length);
                        videoBytes = new byte[toRead];
                        // ReadExactly throws if the stream ends early, and the catch below turns
                        // that into a NotAvailable result.
                        fs.ReadExactly(videoBytes, 0, toRead);
                    }
                }

                // Data shorter than 1 KiB is rejected.
                if (videoBytes == null || videoBytes.Length < 1024)
                    return NoAccess("Could not read video data.");

                // The temp file keeps the original extension, and a GUID gives each preview its
                // own file name.
                string ext = Path.GetExtension(req.Name).TrimStart('.');
                string tempPath = Path.Combine(Path.GetTempPath(),
                    $"QuaroTia_prev_{Guid.NewGuid():N}.{ext}");
                File.WriteAllBytes(tempPath, videoBytes);
                // Recorded so that Dispose can delete it; the file stays on disk until then.
                _tempFiles.Add(tempPath);

                return new PreviewResult
                {
                    Status = PreviewStatus.Available,
                    TempVideoPath = tempPath,
                    StatusMessage = "Video preview"
                };
            }
            catch (Exception ex)
            {
                return NoAccess("Video preview failed: " + ex.Message);
            }
        }

        private byte[] ReadPhotoBytes(PreviewRequest req, FAT32Parser fat)
        {
            if (req.FirstCluster > 0 && fat != null)
                return fat.PreviewFile(req.FirstCluster, (uint)req.Size, (int)PhotoSizeLimit);

            if (req.Path != null && File.Exists(req.Path))
            {
                try
                {
                    using (var fs = new FileStream(req.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        // A declared size of zero or less falls back to the stream length; either
                        // way the read is capped at PhotoSizeLimit.
                        int toRead = (int)Math.Min(req.Size > 0 ? req.Size : fs.Length, PhotoSizeLimit);
                        var data = new byte[toRead];
                        // A single Read may return fewer bytes than asked for; fewer than 64 gives
                        // null, and any other short read is copied into an array of exact length.
                        int read = fs.Read(data, 0, toRead);
                        if (read < 64) return null;
                        if (read < toRead)
                        {
                            var trimmed = new byte[read];
                            Buffer.BlockCopy(data, 0, trimmed, 0, read);
                            return trimmed;
                        }
                        return data;
                    }
                }
                catch { return null; }
            }
            return null;
        }

        private static PreviewResult NoAccess(string msg)
            => new PreviewResult { Status = PreviewStatus.NotAvailable, StatusMessage = msg };

        public void Dispose()
        {
            ClearCache();
            // Delete errors are swallowed per file, so one locked file does not stop the others
            // from being deleted.
            foreach (string f in _tempFiles)
                try { if (File.Exists(f)) File.Delete(f); } catch { }
            _tempFiles.Clear();
        }
    }
}
