/*
 * Runs MovieUploader1 against the upload program, one test per outcome: a finished copy with its
 * details file, a source file deleted after the call, and a cancelled upload. Each test calls
 * InsertVideo, waits while the static ST_satus is 1, then checks ST_satus, ST_progress and
 * ST_errorText, along with any copied files. Status 2 means success and 0 means failure.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MovieUploader.Tests
{
    // The upload state is static and shared through one registry key, so these run one after another.
    public class UploadTests
    {
        /// <summary>
        /// The tests look for copies here, in the uploaded folder next to MovieUploader1's
        /// assembly.
        /// </summary>
        static readonly string uploadedDir = Path.Combine(Path.GetDirectoryName(typeof(MovieUploader1).Assembly.Location), "uploaded");

        /// <summary>
        /// Returns once the status leaves 1, or after 30 seconds at most. On timeout the asserts
        /// that follow fail instead of the test hanging.
        /// </summary>
        static void WaitWhileUploading()
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (MovieUploader1.ST_satus == 1 && sw.ElapsedMilliseconds < 30000) Thread.Sleep(50);
        }

        [Fact]
        public void InsertVideo_UploadsFileAndDetails()
        {
            string path = Path.GetTempFileName();
            byte[] bytes = new byte[300000];
            // A pattern of i mod 251 does not repeat on 256-byte boundaries, so misplaced or
            // dropped chunks would change the compared bytes.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i % 251);
            File.WriteAllBytes(path, bytes);
            try
            {
                // The true private flag is expected to appear as private=1 in the details text.
                new MovieUploader1().InsertVideo("", "", "", "", "私の動画", "説明", "22", "cat,dog", true, path);
                WaitWhileUploading();

                Assert.Equal(2, MovieUploader1.ST_satus);
                Assert.Equal(100, MovieUploader1.ST_progress);
                string copy = Path.Combine(uploadedDir, Path.GetFileName(path));
                Assert.Equal(bytes, File.ReadAllBytes(copy));
                string details = File.ReadAllText(copy + ".txt");
                Assert.Contains("私の動画", details);
                Assert.Contains("cat,dog", details);
                // The details file must hold the title, the tags and the private flag.
                Assert.Contains("private=1", details);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void InsertVideo_FileGoneBeforeUpload_FailsAfterRetryFromOtherDirectory()
        {
            string path = Path.GetTempFileName();
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try
            {
                new MovieUploader1().InsertVideo("", "", "", "", "t", "", "", "", false, path);
                // The file is deleted right after InsertVideo returns, so the upload must find it
                // gone and end with status 0 and the not-found text.
                File.Delete(path);
                WaitWhileUploading();

                Assert.Equal(0, MovieUploader1.ST_satus);
                Assert.Equal("ファイルが見つかりません", MovieUploader1.ST_errorText);
            }
            finally { Directory.SetCurrentDirectory(cwd); }
        }

        [Fact]
        public void UploadCancel_LeavesStatusFailed()
        {
            string path = Path.GetTempFileName();
            // At 5,000,000 bytes the stub needs about 20 chunks of 256 KB at 100 ms each, roughly
            // two seconds. That leaves time to cancel partway through.
            using (FileStream fs = new FileStream(path, FileMode.Open)) fs.SetLength(5000000);
            try
            {
                MovieUploader1 uploader = new MovieUploader1();
                uploader.InsertVideo("", "", "", "", "t", "", "", "", false, path);
                // Progress has begun once it is past 0 and not the 100 an earlier upload left.
                while ((MovieUploader1.ST_progress == 0 || MovieUploader1.ST_progress == 100) && MovieUploader1.ST_satus == 1) Thread.Sleep(10);
                Thread.Sleep(250);  // just before the next poll, while the upload program still reports 1
                uploader.UploadCancel();

                // Status is read twice, 500 ms apart, to show it stays 0 after the cancel and is
                // not overwritten by a later report.
                Thread.Sleep(1000);
                Assert.Equal(0, MovieUploader1.ST_satus);
                Thread.Sleep(500);
                Assert.Equal(0, MovieUploader1.ST_satus);
            }
            finally { File.Delete(path); }
        }
    }
}
