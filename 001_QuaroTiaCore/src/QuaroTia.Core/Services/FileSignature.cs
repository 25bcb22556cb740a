/*
 * Mutable data holder with no logic or validation, so callers must set and check every property
 * themselves, including both size bounds.
 */
using QuaroTia.Core.Models;

namespace QuaroTia.Core.Services
{
    public class FileSignature
    {
        public string Extension { get; set; }
        public string Signature { get; set; }
        public string SignatureHex { get; set; }
        public int Offset { get; set; }
        public int MinimumSize { get; set; }
        public int MaximumSize { get; set; }
        public string FooterSignature { get; set; }
    }
}
