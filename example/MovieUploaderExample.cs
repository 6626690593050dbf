// MovieUploader1 の使い方の例: 動画をチェックしてアップロードし、進捗を表示する。
// Enter キーでアップロードを中止する。
using System;
using System.Threading;

using MovieUploader;

namespace MovieUploaderExample
{
    class Program
    {
        /// <summary>
        /// Returns 2 on a usage error, and 1 when the file check fails or the final status is not
        /// 2. It returns 0 only when the upload ends with status 2.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("使い方: MovieUploaderExample FILE TITLE [DESCRIPTION] [CATEGORY] [TAGS]");
                return 2;
            }
            MovieUploader1 uploader = new MovieUploader1();
            string strError = "";
            if (uploader.chkFile(args[0], ref strError) == false)
            {
                Console.Error.WriteLine(strError);
                return 1;
            }
            // The first four arguments are passed empty, and any missing optional argument becomes
            // an empty string. Completion is detected by polling the status below.
            uploader.InsertVideo("", "", "", "", args[1], arg(args, 2), arg(args, 3), arg(args, 4), false, args[0]);

            /* Enterで中止する（入力の終わりでは中止しない） */
            Thread cancelThread = new Thread(() => { if (Console.ReadLine() != null) uploader.UploadCancel(); });
            // As a background thread, the waiting reader does not keep the process alive after
            // Main returns.
            cancelThread.IsBackground = true;
            cancelThread.Start();

            // Prints progress every 300 ms while the status stays 1.
            while (MovieUploader1.ST_satus == 1)
            {
                Console.WriteLine("progress: " + MovieUploader1.ST_progress);
                Thread.Sleep(300);
            }
            Console.WriteLine("status: " + MovieUploader1.ST_satus);
            Console.WriteLine("error: " + MovieUploader1.ST_errorText);
            return MovieUploader1.ST_satus == 2 ? 0 : 1;
        }

        /// <summary>
        /// For example, with three arguments arg(args, 3) gives "" instead of throwing.
        /// </summary>
        static string arg(string[] args, int i)
        {
            return args.Length > i ? args[i] : "";
        }
    }
}
