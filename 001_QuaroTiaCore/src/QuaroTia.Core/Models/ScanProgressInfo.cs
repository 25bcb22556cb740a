/*
 * Progress snapshot that SignatureCarver.Report sends through IProgress: percent, phase text,
 * current file and hit count.
 */
namespace QuaroTia.Core.Models
{
    public class ScanProgressInfo
    {
        public int Percent { get; set; }
        public string Phase { get; set; }
        public string CurrentFile { get; set; }
        public int FilesFound { get; set; }
    }
}
