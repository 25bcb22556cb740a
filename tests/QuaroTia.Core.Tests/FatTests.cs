/*
 * Exercises the FAT32 and FAT12/16 parsers against images built with mtools, in which files or
 * folders are created and then deleted, each image served under its own drive letter. Each test
 * opens a parser on that letter, picks the deleted entry by name, checks its path, size, type and
 * status, and compares the bytes from RecoverFile with the original. The FAT32 tests also drive
 * RecoveryService and PreviewService from the found entry. The FAT12/16 tests also cover a deleted
 * folder and refusal of a FAT32 volume or an absent drive.
 */
using System;
using System.IO;
using System.Linq;
using QuaroTia.Core.Services;
using Xunit;

namespace QuaroTia.Core.Tests
{
    /// <summary>A FAT32 image with a long-named JPEG copied into \DCIM and then deleted with mdel.</summary>
    public class Fat32Image
    {
        /// <summary>
        /// Kept on the fixture so the tests can compare recovered bytes against exactly what was
        /// written.
        /// </summary>
        public readonly byte[] Photo = Volumes.Jpeg(5000, 1);

        public Fat32Image()
        {
            string dir = Volumes.NewDir();
            string image = Volumes.MakeFat(dir, 32, 40000, "-s", "1");
            Volumes.Run("mmd", "-i", image, "::/DCIM");
            // The name has spaces and is longer than 8.3, so it is stored with long-name entries,
            // which the parser must rebuild to match on the full name.
            Volumes.Copy(image, Volumes.WriteHost(dir, "p.jpg", Photo), "::/DCIM/Summer Holiday Photo.jpg");
            Volumes.Run("mdel", "-i", image, "::/DCIM/Summer Holiday Photo.jpg");
            Volumes.Serve('G', image);
        }
    }

    /// <summary>
    /// xUnit builds one Fat32Image for this class and passes it to each test instance, so both
    /// tests read the same image on G.
    /// </summary>
    public class Fat32ParserTests : IClassFixture<Fat32Image>
    {
        private readonly Fat32Image _image;
        public Fat32ParserTests(Fat32Image image) => _image = image;

        [Fact]
        public void FindsDeletedJpegWithLongNameAndRecoversItsBytes()
        {
            using var parser = new FAT32Parser();
            Assert.True(parser.Open("G:\\"));

            // Fails unless exactly one deleted entry has this name; any other deleted entries on
            // the volume are ignored.
            var found = Assert.Single(parser.FindDeletedFiles(null, default), r => r.Name == "Summer Holiday Photo.jpg");
            // FAT paths start at the volume root with a backslash and carry no drive letter.
            Assert.Equal("\\DCIM", found.FolderPath);
            Assert.Equal("\\DCIM\\Summer Holiday Photo.jpg", found.FullPath);
            Assert.Equal(5000, found.Size);
            Assert.Equal("Photo", found.Type);
            Assert.Equal("Deleted - Recoverable", found.Status);

            Assert.Equal(_image.Photo, parser.RecoverFile(found.FirstCluster, (uint)found.Size));
            // Given a 512-byte limit, PreviewDeletedFile must return only the first 512 bytes of
            // the 5000-byte photo, read from its first cluster.
            Assert.Equal(_image.Photo.Take(512), new RecoveryService().PreviewDeletedFile("G", found.FirstCluster, 5000, 512));
        }

        [Fact]
        public void PreviewServiceAnswersForPhotoAudioLargeAndUnreadable()
        {
            using var parser = new FAT32Parser();
            // Open was given G:\ in the other test and a bare G here, so both forms must work.
            Assert.True(parser.Open("G"));
            var found = parser.FindDeletedFiles(null, default).First(r => r.Name == "Summer Holiday Photo.jpg");
            using var previews = new PreviewService();

            // Passing the parser lets the service read the deleted clusters, and the preview must
            // hold the whole 5000-byte image.
            var photo = previews.GetPreview(new PreviewRequest
            { Path = found.FullPath, Name = found.Name, Type = "Photo", Size = found.Size, FirstCluster = found.FirstCluster }, parser);
            Assert.Equal(PreviewStatus.Available, photo.Status);
            Assert.Equal(_image.Photo, photo.ImageData);

            Assert.Equal(PreviewStatus.IsAudio, previews.GetPreview(new PreviewRequest { Path = "a.mp3", Name = "a.mp3", Type = "Audio", Size = 10 }).Status);
            // 21L << 20 is 22,020,096 bytes (21 MiB); the status is TooLarge rather than
            // NotAvailable, so the size check comes before any lookup of the missing b.jpg.
            Assert.Equal(PreviewStatus.TooLarge, previews.GetPreview(new PreviewRequest { Path = "b.jpg", Name = "b.jpg", Type = "Photo", Size = 21L << 20 }).Status);
            Assert.Equal(PreviewStatus.NotAvailable, previews.GetPreview(new PreviewRequest { Path = "/no/such.jpg", Name = "such.jpg", Type = "Photo", Size = 100 }).Status);
        }
    }

    public class Fat1216ParserTests
    {
        /// <summary>
        /// Runs once per row: a 1440 KiB FAT12 image served as H and a 20000 KiB FAT16 image served
        /// as I.
        /// </summary>
        [Theory]
        [InlineData(12, 1440, 'H')]
        [InlineData(16, 20000, 'I')]
        public void FindsDeletedJpegInSubfolderAndRecoversEveryCluster(int bits, int kilobytes, char letter)
        {
            string dir = Volumes.NewDir();
            string image = Volumes.MakeFat(dir, bits, kilobytes, "-s", "4");
            byte[] photo = Volumes.Jpeg(10000, bits);
            Volumes.Run("mmd", "-i", image, "::/Camera Roll");
            Volumes.Copy(image, Volumes.WriteHost(dir, "p.jpg", photo), "::/Camera Roll/Birthday Party.jpg");
            Volumes.Copy(image, Volumes.WriteHost(dir, "n.txt", new byte[3000]), "::/Camera Roll/notes.txt");
            // Both files are deleted, yet a single result is expected, so the deleted notes.txt
            // must not be reported.
            Volumes.Run("mdel", "-i", image, "::/Camera Roll/Birthday Party.jpg", "::/Camera Roll/notes.txt");
            Volumes.Serve(letter, image);

            using var parser = new FAT1216Parser();
            Assert.True(parser.Open(letter + ":"));
            var results = parser.FindDeletedFiles(letter + ":\\", null, default);

            var found = Assert.Single(results);
            Assert.Equal("Birthday Party.jpg", found.Name);
            Assert.Equal("\\Camera Roll", found.FolderPath);
            Assert.Equal("\\Camera Roll\\Birthday Party.jpg", found.FullPath);
            Assert.Equal(10000, found.Size);
            Assert.Equal("FAT" + bits, found.FileSystem);
            Assert.Equal("Deleted - Recoverable", found.Status);
            Assert.Equal(photo, parser.RecoverFile(found.FirstCluster, (uint)found.Size));
        }

        [Fact]
        public void ReportsDeletedFolderAndWalksIntoIt()
        {
            string dir = Volumes.NewDir();
            string image = Volumes.MakeFat(dir, 16, 20000);
            byte[] photo = Volumes.Jpeg(5000, 5);
            Volumes.Run("mmd", "-i", image, "::/Old Holidays");
            Volumes.Copy(image, Volumes.WriteHost(dir, "p.jpg", photo), "::/Old Holidays/Trip Photo.jpg");
            // mdeltree removes the folder and its file, so the parser must report the folder
            // itself and still walk into it to find the photo.
            Volumes.Run("mdeltree", "-i", image, "::/Old Holidays");
            Volumes.Serve('L', image);

            using var parser = new FAT1216Parser();
            Assert.True(parser.Open("L"));
            var results = parser.FindDeletedFiles("L", null, default);

            var folder = Assert.Single(results, r => r.IsDirectory);
            Assert.Equal(("Old Holidays", "Folder", "\\Old Holidays"), (folder.Name, folder.Type, folder.FullPath));
            var file = Assert.Single(results, r => !r.IsDirectory);
            Assert.Equal(("\\Old Holidays", "\\Old Holidays\\Trip Photo.jpg"), (file.FolderPath, file.FullPath));
            Assert.Equal(photo, parser.RecoverFile(file.FirstCluster, (uint)file.Size));
        }

        [Fact]
        public void RefusesFat32VolumeAndMissingDrive()
        {
            // A FAT32 image on J must make Open return false, as must a letter with no volume;
            // each case uses a fresh parser.
            Volumes.Serve('J', Volumes.MakeFat(Volumes.NewDir(), 32, 40000, "-s", "1"));
            using var parser = new FAT1216Parser();
            Assert.False(parser.Open("J"));
            using var missing = new FAT1216Parser();
            Assert.False(missing.Open("Q:\\"));
        }
    }
}
