/*
 * Declares Cdecl P/Invoke entry points into a native recovery library. They open a device handle
 * from a path, read into a caller-supplied byte buffer at a sector offset, close the handle, test
 * buffers for JPG, PNG, MP4 and MP3 headers and JPG/PNG footers, and fetch the library's last
 * error text. The string-taking imports marshal as UTF-16. A handle from OpenRawDisk is the one
 * passed to ReadSector and later to CloseRawDisk.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace QuaroTia.Core.Native
{
    internal static class RecoveryEngineNative
    {
        private const string DllName = "QuaroTia.RecoveryEngine.dll";

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenRawDisk(string devicePath);

        /// <summary>
        /// Reports success as a bool and the number of bytes actually placed in buffer through
        /// bytesRead.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool ReadSector(
            IntPtr hDisk, 
            ulong sectorOffset, 
            byte[] buffer, 
            uint sectorSize, 
            out uint bytesRead);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CloseRawDisk(IntPtr hDisk);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindJpgSignature(byte[] buffer, uint bufferSize);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindPngSignature(byte[] buffer, uint bufferSize);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindMp4Signature(byte[] buffer, uint bufferSize);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindMp3Signature(byte[] buffer, uint bufferSize);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindJpgFooter(byte[] buffer, uint bufferSize);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool FindPngFooter(byte[] buffer, uint bufferSize);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        public static extern void GetLastErrorMessage(StringBuilder buffer, int bufferSize);

        /// <summary>
        /// Allocates a 512-character builder, passes its capacity as the size limit so the native
        /// side knows how much it may fill, and returns the text with surrounding whitespace
        /// trimmed.
        /// </summary>
        public static string GetLastError()
        {
            var sb = new StringBuilder(512);
            GetLastErrorMessage(sb, sb.Capacity);
            return sb.ToString().Trim();
        }
    }
}
