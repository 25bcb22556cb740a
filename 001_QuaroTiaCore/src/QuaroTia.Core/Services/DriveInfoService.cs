/*
 * Lists the machine's ready drives as DriveEntry records with letter, label, size, file system and
 * type, and formats byte counts for display.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace QuaroTia.Core.Services
{
    public class DriveInfoService
    {
        public List<DriveEntry> GetAllDrives()
        {
            var drives = new List<DriveEntry>();
            foreach (var d in DriveInfo.GetDrives())
            {
                // Drives that are not ready, such as an empty card reader, are skipped; reading
                // TotalSize or DriveFormat on them throws.
                if (d.IsReady)
                {
                    drives.Add(new DriveEntry
                    {
                        Letter = d.Name.TrimEnd('\\'),
                        Label = string.IsNullOrEmpty(d.VolumeLabel) ? "No Label" : d.VolumeLabel,
                        SizeBytes = d.TotalSize,
                        FileSystem = d.DriveFormat,
                        Type = d.DriveType.ToString()
                    });
                }
            }
            return drives;
        }
    }

    public class DriveEntry
    {
        public string Letter { get; set; }
        public string Label { get; set; }
        public long SizeBytes { get; set; }
        public string FileSystem { get; set; }
        public string Type { get; set; }
        public string DisplayName => $"{Letter} ({Label}) - {FormatSize(SizeBytes)} - {FileSystem}";
        public string SizeDisplay => FormatSize(SizeBytes);
        public string DriveType => Type;
        /// <summary>
        /// Divides by 1024 until the value is under 1024 or has reached TB, then prints up to two
        /// decimals: 1536 gives "1.5 KB" and 1,610,612,736 gives "1.5 GB".
        /// </summary>
        public static string FormatSize(long bytes)
        {
            string[] sizes = { "B", "KB", "MB", "GB", "TB" };
            int order = 0;
            double size = bytes;
            while (size >= 1024 && order < sizes.Length - 1)
            {
                order++;
                size /= 1024;
            }
            return $"{size:0.##} {sizes[order]}";
        }
    }
}
