/*
 * Builds a 16 MiB NTFS image and mounts it with ntfs-3g. It deletes two photos and an empty folder
 * but keeps a third photo, then serves the image as drive N. The static ParseMFTForDeletedFiles
 * must list only the deleted entries with MFT-tagged paths. RecoveryService must rebuild both
 * photos byte for byte from those paths, and a FAT volume must yield no entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QuaroTia.Core.Services;
using Xunit;

namespace QuaroTia.Core.Tests
{
    public class NtfsParserTests
    {
        [Fact]
        public async Task FindsFilesRemovedOnNtfsAndRecoversThemByteForByte()
        {
            string dir = Volumes.NewDir();
            string image = Path.Combine(dir, "ntfs.img"), mount = Path.Combine(dir, "mnt");
            File.WriteAllBytes(image, new byte[0]);
            Volumes.Run("truncate", "-s", "16M", image);
            Volumes.Run("mkntfs", "-F", "-Q", "-q", image);
            Directory.CreateDirectory(mount);
            Volumes.Run("ntfs-3g", image, mount);
            // A 300-byte and a 40000-byte photo, so both a small and a large file are found and
            // recovered.
            var photos = new Dictionary<string, byte[]> { ["small.jpg"] = Volumes.Jpeg(300, 7), ["large.jpg"] = Volumes.Jpeg(40000, 8) };
            try
            {
                string folder = Path.Combine(mount, "Photos", "Private");
                Directory.CreateDirectory(folder);
                foreach (var p in photos) File.WriteAllBytes(Path.Combine(folder, p.Key), p.Value);
                File.WriteAllBytes(Path.Combine(folder, "kept.jpg"), Volumes.Jpeg(3000, 9));
                Directory.CreateDirectory(Path.Combine(mount, "Photos", "Gone"));
                Volumes.Run("sync");
                foreach (var p in photos) File.Delete(Path.Combine(folder, p.Key));
                Directory.Delete(Path.Combine(mount, "Photos", "Gone"));
            }
            finally { Volumes.Run("umount", mount); }
            Volumes.Serve('N', image);

            var found = NTFSParser.ParseMFTForDeletedFiles("N:\\", null, default);
            // kept.jpg is never deleted, so it must not show up among the results.
            Assert.DoesNotContain(found, r => r.Name == "kept.jpg");
            var gone = Assert.Single(found, r => r.IsDirectory);
            Assert.Equal(("Gone", "Folder"), (gone.Name, gone.Type));
            // FullPath starts with a bracketed MFT tag, so only its end is checked for the deleted
            // folder.
            Assert.EndsWith("]Photos\\Gone", gone.FullPath);
            var files = new List<RecoverableFile>();
            using var previews = new PreviewService();
            foreach (var p in photos)
            {
                var r = Assert.Single(found, f => f.Name == p.Key);
                Assert.Matches(@"^\[NTFS \$MFT:\d+\]Photos\\Private\\" + p.Key + "$", r.FullPath);
                Assert.Equal(p.Value.Length, r.Size);
                Assert.Equal("Photo", r.Type);
                Assert.True(r.IsDeleted);
                // With only an MFT-tagged path and no parser, the preview service answers
                // NoDirectAccess.
                Assert.Equal(PreviewStatus.NoDirectAccess, previews.GetPreview(new PreviewRequest { Path = r.FullPath, Name = r.Name, Type = r.Type, Size = r.Size }).Status);
                // RecoverFilesAsync gets only the tagged path, the size and the drive letter, and
                // no cluster numbers.
                files.Add(new RecoverableFile { Name = r.Name, SourcePath = r.FullPath, Size = r.Size, DriveLetter = "N" });
            }

            string dest = Path.Combine(dir, "out");
            var result = await new RecoveryService().RecoverFilesAsync(files, dest, null, default);
            Assert.Equal(2, result.RecoveredCount);
            foreach (var p in photos) Assert.Equal(p.Value, File.ReadAllBytes(Path.Combine(dest, p.Key)));
        }

        [Fact]
        public void FatVolumeGivesNoNtfsEntries()
        {
            Volumes.Serve('M', Volumes.MakeFat(Volumes.NewDir(), 16, 20000));
            // A FAT16 volume must give an empty result rather than an exception.
            Assert.Empty(NTFSParser.ParseMFTForDeletedFiles("M", null, default));
        }
    }
}
