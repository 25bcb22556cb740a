/*
 * Tests that a JPEG placed in a raw image served as drive K is carved back out and then recovered,
 * together with an ordinary host file, and that an empty recovery list is refused. The image is
 * written to a temp folder and mapped to the drive letter through Volumes.Serve. The carver then
 * reads the drive and reports the hit. Its path and size go into RecoveryService, which must write
 * both files byte for byte into the output folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QuaroTia.Core.Services;
using Xunit;

namespace QuaroTia.Core.Tests
{
    public class CarverAndRecoveryTests
    {
        [Fact]
        public async Task CarvesJpegAtSectorBoundaryAndRecoversIt()
        {
            string dir = Volumes.NewDir();
            byte[] photo = Volumes.Jpeg(3000, 3);
            var raw = new byte[1 << 20];
            // 8192 is a multiple of 512 and 4096, and the rest of the image stays zero, so this is
            // the only signature on the volume.
            photo.CopyTo(raw, 8192);
            Volumes.Serve('K', Volumes.WriteHost(dir, "raw.img", raw));

            // Assert.Single fails if the zero padding yields any extra hit.
            var carved = Assert.Single(new SignatureCarver().CarveVolumeReadOnly("K:\\", null, default));
            Assert.Equal(8192, carved.SectorOffset);
            Assert.Equal(3000, carved.Size);
            Assert.Equal("[CARVED:K:8192]", carved.FullPath);
            Assert.Equal(photo, SignatureCarver.ExtractCarvedBytes(@"\\.\K:", 8192, 3000));

            string existing = Volumes.WriteHost(dir, "existing.mp3", new byte[] { 1, 2, 3, 4 });
            var files = new List<RecoverableFile>
            {
                new RecoverableFile { Name = carved.Name, SourcePath = carved.FullPath, Size = carved.Size, DriveLetter = "K" },
                new RecoverableFile { Name = "existing.mp3", SourcePath = existing, Size = 4 },
            };
            string dest = Path.Combine(dir, "out");
            var result = await new RecoveryService().RecoverFilesAsync(files, dest, null, default);

            Assert.True(result.Success);
            Assert.Equal(2, result.RecoveredCount);
            Assert.Equal(photo, File.ReadAllBytes(Path.Combine(dest, carved.Name)));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(Path.Combine(dest, "existing.mp3")));
        }

        [Fact]
        public async Task EmptyListIsRefused()
        {
            // An empty list gives a failure with a message, not a success with a count of zero.
            var result = await new RecoveryService().RecoverFilesAsync(new List<RecoverableFile>(), Volumes.NewDir(), null, default);
            Assert.False(result.Success);
            Assert.Equal("No files to recover.", result.Message);
        }
    }
}
