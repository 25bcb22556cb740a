/*
 * Scores scan results for integrity, records custom header signatures per file type, and lists the
 * built-in supported file types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaroTia.Core.Models;

namespace QuaroTia.Core.Services
{
    /// <summary>
    /// Service for advanced recovery features
    /// </summary>
    public class AdvancedFeaturesService
    {
        private readonly Dictionary<string, byte[]> _customSignatures = new Dictionary<string, byte[]>();

        public void AddCustomSignature(string fileType, byte[] header)
        {
            // Upper-casing makes "jpg" and "JPG" the same key, and adding a type again overwrites
            // its header.
            _customSignatures[fileType.ToUpper()] = header;
        }

        public int CalculateIntegrityScore(ScanResult result)
        {
            int score = 60; // Base score
            
            // This is a substring match, so any status containing "Carved" counts.
            if (result.Status.Contains("Carved"))
                score += 20;
            
            if (result.Size > 1024) // Larger files usually more reliable
                score += 10;
            
            if (result.IsDeleted)
                score += 10;
            
            // A carved, 2000-byte, deleted result scores 60+20+10+10 = 100, which is exactly the
            // cap.
            return Math.Min(100, score);
        }

        public List<string> GetSupportedFileTypes()
        {
            // Each call returns a new list.
            return new List<string> { "JPG", "PNG", "MP4", "MP3" };
        }
    }
}
