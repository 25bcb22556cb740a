using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaroTia.Core.Tests
{
    /// <summary>Disk images made with Debian's own tools, served as drive letters by stubs/kernel32.</summary>
    internal static class Volumes
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int setenv(string name, string value, int overwrite);

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "quarotia-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Make "\\.\X:" read this image (native getenv does not see Environment.SetEnvironmentVariable).</summary>
        public static void Serve(char letter, string image) => setenv("QUAROTIA_VOLUME_" + letter, image, 1);

        public static string Run(string command, params string[] args)
        {
            var psi = new ProcessStartInfo(command) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["MTOOLS_SKIP_CHECK"] = "1";
            using var p = Process.Start(psi);
            string output = p.StandardOutput.ReadToEnd();
            string error = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, $"{command} {string.Join(" ", args)}: {error}");
            return output;
        }

        /// <summary>A FAT image (bits 12, 16 or 32) of the given size; mtools then copy and delete on it.</summary>
        public static string MakeFat(string dir, int bits, int kilobytes, params string[] extraMkfsArgs)
        {
            string image = Path.Combine(dir, $"fat{bits}.img");
            var args = new System.Collections.Generic.List<string> { "-F", bits.ToString(), "-C", image };
            args.AddRange(extraMkfsArgs);
            args.Add(kilobytes.ToString());
            Run("mkfs.fat", args.ToArray());
            return image;
        }

        /// <summary>Copy a host file into the image, at an mtools path such as "::/DCIM/Long Name.jpg".</summary>
        public static void Copy(string image, string hostFile, string target) => Run("mcopy", "-i", image, hostFile, target);

        /// <summary>A JPEG-shaped file: SOI/APP0 header, a body with no 0xFF byte, EOI at the end.</summary>
        public static byte[] Jpeg(int size, int seed)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            for (int i = 0; i < size; i++) if (data[i] == 0xFF) data[i] = 0xFE;
            data[0] = 0xFF; data[1] = 0xD8; data[2] = 0xFF; data[3] = 0xE0;
            data[size - 2] = 0xFF; data[size - 1] = 0xD9;
            return data;
        }

        public static string WriteHost(string dir, string name, byte[] data)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }
    }
}
