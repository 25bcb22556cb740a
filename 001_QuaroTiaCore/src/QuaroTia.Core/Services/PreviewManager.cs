/*
 * Types describing a preview request for a scanned file and its outcome. A status value says why
 * no preview exists, and image bytes or a temporary video path are carried when one does.
 */
namespace QuaroTia.Core.Services
{
    public enum PreviewStatus
    {
        Available,
        TooLarge,
        NoDirectAccess,
        IsFolder,
        IsAudio,
        NotAvailable
    }

    public class PreviewRequest
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public long Size { get; set; }
        public uint FirstCluster { get; set; }
    }

    public class PreviewResult
    {
        public PreviewStatus Status { get; set; }
        public string StatusMessage { get; set; }
        public byte[] ImageData { get; set; }
        public string TempVideoPath { get; set; }
    }
}
