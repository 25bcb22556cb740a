/*
 * Builds a 32 MiB exFAT image with 4 KiB clusters, writes two media files into DCIM/2024 through a
 * FUSE mount on a loop device, deletes them and serves the image as drive X. The parser is
 * attached to that drive by reflection. Each deleted file must be found exactly once with its
 * folder and size, and must be recovered byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using QuaroTia.Core.Services;
using Xunit;

namespace QuaroTia.Core.Tests
{
    public class ExFatParserTests
    {
        [Fact]
        public void FindsFilesRemovedOnExFatAndRecoversThemByteForByte()
        {
            string dir = Volumes.NewDir();
            string image = Path.Combine(dir, "exfat.img"), mount = Path.Combine(dir, "mnt");
            File.WriteAllBytes(image, new byte[0]);
            Volumes.Run("truncate", "-s", "32M", image);
            Volumes.Run("mkfs.exfat", "-c", "4K", image);
            Directory.CreateDirectory(mount);
            var song = new byte[7005];
            // The fixed seed gives the same bytes on each run; 7005 bytes fill one 4 KiB cluster
            // and 2909 bytes of a second, so recovery has to cross a cluster boundary.
            new Random(12).NextBytes(song);
            var media = new Dictionary<string, byte[]> { ["beach.jpg"] = Volumes.Jpeg(23006, 11), ["song.mp3"] = song };
            // losetup prints the name of the device it attached, and Trim drops the trailing
            // newline before the name is passed on.
            string loop = Volumes.Run("losetup", "-f", "--show", image).Trim();
            try
            {
                Volumes.Run("mount.exfat-fuse", loop, mount);
                // The inner finally unmounts before the outer one detaches the loop device, even
                // when a step throws.
                try
                {
                    string folder = Path.Combine(mount, "DCIM", "2024");
                    Directory.CreateDirectory(folder);
                    // Empty files first: the folder grows into a second cluster with no FAT chain (NoFatChain)
                    for (int i = 0; i < 60; i++) File.WriteAllBytes(Path.Combine(folder, $"frame_{i:D2}.jpg"), new byte[0]);
                    foreach (var m in media) File.WriteAllBytes(Path.Combine(folder, m.Key), m.Value);
                    // Flushes the written data into the image before the files are deleted.
                    Volumes.Run("sync");
                    foreach (var m in media) File.Delete(Path.Combine(folder, m.Key));
                }
                finally { Volumes.Run("umount", mount); }
            }
            finally { Volumes.Run("losetup", "-d", loop); }
            Volumes.Serve('X', image);

            using var parser = new ExFATParser();
            // Open first asks DriveInfo whether X:\ is exFAT, which only Windows answers: open it as Open does after that
            const BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            // Opens a raw volume handle with read access, shared read and write, open existing and
            // no buffering; ReadBootSector reads through it only after it is stored in _hDisk.
            var hDisk = typeof(ExFATParser).GetMethod("CreateFile", hidden)
                .Invoke(null, new object[] { @"\\.\X:", 0x80000000u, 3u, IntPtr.Zero, 3u, 0x20000000u, IntPtr.Zero });
            typeof(ExFATParser).GetField("_hDisk", hidden).SetValue(parser, hDisk);
            Assert.True((bool)typeof(ExFATParser).GetMethod("ReadBootSector", hidden).Invoke(parser, null));

            var found = parser.FindDeletedFiles("X:", null, default);
            foreach (var m in media)
            {
                var r = Assert.Single(found, f => f.Name == m.Key);
                Assert.Equal(("X:\\DCIM\\2024", (long)m.Value.Length), (r.FolderPath, r.Size));
                Assert.Equal(m.Value, parser.RecoverFile(r.FirstCluster, r.Size));
            }
        }
    }
}
