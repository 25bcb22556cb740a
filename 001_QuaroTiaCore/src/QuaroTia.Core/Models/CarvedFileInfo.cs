/*
 * Plain data holder for a file recovered from raw sectors. Its defaults mark it as carved from raw
 * sectors, with the local time at which the object was created.
 */
using System;
using System.Linq;

namespace QuaroTia.Core.Models
{
    public class CarvedFileInfo
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
        public string SignatureType { get; set; }
        public string Path { get; set; } = "Carved from raw sectors";
        public DateTime CarvedDate { get; set; } = DateTime.Now;
        public string Status { get; set; } = "Carved";
    }
}
