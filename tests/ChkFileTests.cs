/*
 * Checks chkFile's two rejections and its size boundary. A missing temporary path must return
 * false with the not-found text. A file of exactly 100,000,000 bytes must pass and leave the error
 * empty, and one byte more must fail with the over-100MB text.
 */
using System.IO;
using Xunit;

namespace MovieUploader.Tests
{
    public class ChkFileTests
    {
        [Fact]
        public void ChkFile_MissingAndSizeLimit()
        {
            var uploader = new MovieUploader1();
            string strError = "";
            Assert.False(uploader.chkFile(Path.Combine(Path.GetTempPath(), "no-such-movie.mp4"), ref strError));
            Assert.Equal("ファイルが見つかりません", strError);

            string path = Path.GetTempFileName();
            try
            {
                // SetLength sets the file's size without writing its content.
                using (var fs = new FileStream(path, FileMode.Open)) fs.SetLength(100000000L);
                strError = "";
                Assert.True(uploader.chkFile(path, ref strError));
                Assert.Equal("", strError);

                using (var fs = new FileStream(path, FileMode.Open)) fs.SetLength(100000001L);
                Assert.False(uploader.chkFile(path, ref strError));
                Assert.Equal("ファイルサイズが100MBを超えています", strError);
            }
            finally { File.Delete(path); }
        }
    }
}
