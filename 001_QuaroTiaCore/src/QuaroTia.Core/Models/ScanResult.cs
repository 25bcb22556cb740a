/*
 * Describes one file found on a drive. The carver fills it with IsCarved and IsDeleted set,
 * FileSystem "Raw" and a fixed IntegrityScore (75 for listing, 80 for saved copies). The carver
 * leaves FirstCluster unset.
 */
using System;

namespace QuaroTia.Core.Models
{
    public class ScanResult
    {
        public string Name { get; set; }
        public string Type { get; set; }  // Photo, Video, Audio, Document, File
        public long Size { get; set; }
        public string FullPath { get; set; }
        public DateTime LastModified { get; set; }
        public string FolderPath { get; set; }
        public string DriveLetter { get; set; }

        // Detection properties
        public bool IsDeleted { get; set; }
        public string Status { get; set; }

        // Research fields (INFORMATIONAL ONLY)
        public int IntegrityScore { get; set; }
        public string FileSystem { get; set; }
        public uint FirstCluster { get; set; }
        public bool IsCarved { get; set; }
        /// <summary>
        /// SignatureCarver stores a byte offset from the volume start here, not a sector number.
        /// For example, hit sector 3 of the second 64 MB chunk gives 67,108,864 + 1,536.
        /// </summary>
        public long SectorOffset { get; set; }
        public bool IsDirectory { get; set; }
    }
}
