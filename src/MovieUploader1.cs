/*
 * Runs a YouTube upload by handing the job to a separate uploader process, with a registry key
 * under the current user as the only channel between the two. InsertVideo writes the job fields
 * and an uploading status to that key, starts the executable beside this assembly, and then starts
 * a background thread running Update. Update polls the key, copying status, progress and error
 * text into static fields that callers read through the ST_ fields or the Return methods.
 * UploadCancel and setCancelFlag write a cancel flag to both a static field and the key, and
 * Update reads the field to stop polling. Because all of this state is static, every instance and
 * the polling thread share one upload at a time.
 */
using System;
using System.Threading;

using System.IO;
using System.Diagnostics;

using Microsoft.Win32;

namespace MovieUploader
{
    public class MovieUploader1
    {
        /// <summary>
        /// MovieUploaderご参考ページ
        /// http://archive.msdn.microsoft.com/YoutubeApi
        /// http://msdn.microsoft.com/ko-kr/library/hh263618.aspx
        /// http://msdn.microsoft.com/en-us/library/dd728744.aspx
        /// http://code.google.com/intl/ja/apis/youtube/2.0/developers_guide_protocol_direct_uploading.html
        /// </summary>

        private const int COLUMNINDEX_FILENAME = 5;
        private const int COLUMNINDEX_STATUS = 6;
        private const int COLUMNINDEX_VIDEOID = 7;
        /// <summary>
        /// These are the values of the registry "status" DWORD, which Update compares against: 0
        /// failed, 1 uploading, 2 success.
        /// </summary>
        private const short STATUS_FAILED = 0;
        private const short STATUS_UPLOADING = 1;
        private const short STATUS_SUCCESS = 2;
        /// <summary>
        /// chkFile stores one of these texts in strError when a check fails.
        /// </summary>
        private const string FILE_NOT_FOUND = "ファイルが見つかりません";
        private const string FILE_TYPE_ERROR = "ファイルタイプが非対応です";
        private const string FILE_SIZE_OVER = "ファイルサイズが100MBを超えています";

        /// <summary>
        /// Plain holder for per-request values, with a get and set property for each private field
        /// and no logic of its own.
        /// </summary>
        internal class UserState
        {
            private string httpVerb;
            private Uri resumeUri;
            private int retryCounter;
            private string errorText;
            private int progress;

            internal int Progress
            {
                set { this.progress = value; }
                get { return progress; }
            }
            internal string Error
            {
                set { this.errorText = value; }
                get { return errorText; }
            }
            internal int RetryCounter
            {
                set { this.retryCounter = value; }
                get { return retryCounter; }
            }

            internal string HttpVerb
            {
                set { this.httpVerb = value; }
                get { return httpVerb; }
            }

            internal Uri ResumeUri
            {
                set { this.resumeUri = value; }
                get { return resumeUri; }
            }
        }

        /// <summary>
        /// Set only through setCancelFlag, which also writes it to the registry; Update ends its
        /// polling once it is true.
        /// </summary>
        static bool b_cancelFlag = false;

        /// <summary>
        /// ST_satus is the status shown to callers and moves to success only from Update, while
        /// ST_satus_local holds the raw status last read from the registry.
        /// </summary>
        public static string ST_errorText;
        public static int ST_progress;
        public static short ST_satus;
        static short ST_satus_local;
        /// <summary>
        /// InsertVideo overwrites this with a size in whole megabytes plus one.
        /// </summary>
        int FILE_SIZE = 10; /* MB大*/

        private const string YOUTUBE = "youtube";
        /// <summary>
        /// Both this class and the uploader process use this key under HKEY_CURRENT_USER for the
        /// job fields, status, progress, error text and cancel flag.
        /// </summary>
        private const string REGKEY = @"Software\SYTEMEX\VelsaRix\mvup";

        /// <summary>アップロードの進捗を返す</summary>
        /// <remarks>0～100</remarks>
        private int ReturnProgress()
        {
            // Holds the value last copied from the registry "progress" entry by updateStatus, so
            // it changes only while Update is polling.
            return ST_progress;
        }
        /// <summary>エラー文を返す</summary>
        /// <remarks>エラーはここから</remarks>
        private string ReturnError()
        {
            return ST_errorText;
        }
        /// <summary>アップロードのステータスを返す</summary>
        /// <remarks>正常終了はstatus=2</remarks>
        private short ReturnSTATUS()
        {
            return ST_satus;
        }
        private void EnsureRU()
        {
        }

        #region YOUTUBEへログインする
        /// <summary>Youtubeにログインできるか試行する</summary>
        /// <param name="youtubeAccout">YoutubeのID(Gmailアドレス)</param>
        /// <param name="password">Youtubeパスワード</param>
        /// <param name="applicationName">Youtubeアプリケーション名</param>
        /// <returns>常にTRUEが帰る</returns>
        public bool chkYoutubeLogin(string youtubeAccout, string password, string applicationName)
        {
            // No login is tried, and the result is true whatever the arguments are.
            return true;
        }
        #endregion

        #region 動画FILEをチェックする
        /// <summary>動画ファイルがアップロード出来そうか確認する</summary>
        /// <param name="filePath">動画ファイルあるかないかこの人に聞いて</param>
        /// <param name="strError">エラーの時の文字列はこいつに入る</param>
        /// <returns>結果TRUEで動画あるよ~</returns>
        public bool chkFile(string filePath, ref string strError)
        {
            // The existence check runs first, so a missing file reports the not-found text and the
            // size is never read.
            if (File.Exists(filePath) == false)
            {
                strError = FILE_NOT_FOUND;
                return false;
            }
            System.IO.FileInfo fInfo = new System.IO.FileInfo(filePath);
            // The limit is 100,000,000 bytes with a strict comparison, so a file of exactly that
            // size passes.
            if (fInfo.Length > 100000000L)   //      ユーザーAPIが100MB以下まで対応
            {
                strError = FILE_SIZE_OVER;
                return false;
            }
            return true;
        }
        #endregion

        #region アップロードを中止する
        /// <summary>アップロードを止めたい人用</summary>
        /// <returns>TRUEならば止まりました</returns>
        /// <remarks>基本エラーと聞いてみないとわかりません・・・</remarks>
        public bool UploadCancel()
        {
            // Both statuses are set to failed before the flag is raised, so the result stays
            // failed even if Update is not running. The method returns true in every case.
            ST_satus = STATUS_FAILED;
            ST_satus_local = STATUS_FAILED;
            setCancelFlag(true);    /* 中止要求フラグを設定 */
            return true;
        }
        #endregion

        #region Youtube動画をUPLOADする
        /// <summary>YOUTUBEにファイルをアップロードさせます</summary>
        /// <param name="youtubeAccount">YOUTUBE ACCOUNT</param>
        /// <param name="passWord">YOUTUBE Password</param>
        /// <param name="applicationName">YOUTUBE application ID</param>
        /// <param name="title">動画のタイトル</param>
        /// <param name="description">動画の説明</param>
        /// <param name="category">動画のカテゴリ</param>
        /// <param name="tags">動画のタグ ※start section can not included </param>
        /// <param name="private_setting"></param>
        /// <param name="filePass">動画ファイル</param>
        /// <returns></returns>
        public bool InsertVideo(string youtubeAccount,
                                string passWord,
                                string applicationName,
                                string developerKey,
                                string title,
                                string description,
                                string category,
                                string tags,
                                bool private_setting,
                                string filePass)
        {
            dbg("InsertVideo");
            // Status is reset first, so a missing file returns true with status failed and an
            // empty error text.
            ST_satus_local = STATUS_FAILED;
            ST_satus = STATUS_FAILED;
            ST_errorText = "";

            string path = filePass.Trim();
            if (File.Exists(path))
            {
                //サイズチェック
                System.IO.FileInfo fInfo = new System.IO.FileInfo(path);

                // The division is done on longs before the cast, so 2,500,000 bytes gives
                // 2,500,000 / 1,000,000 = 2, Ceiling(2) = 2, and then 2 + 1 = 3.
                FILE_SIZE = (int)(System.Math.Ceiling((decimal)(fInfo.Length / 1000000)) + 1);

                // Clearing the flag first stops a flag left over from an earlier UploadCancel from
                // ending the new Update loop at once.
                setCancelFlag(false);

                try
                {
                    // The job fields, with the boolean stored as 1 or 0, a status of uploading,
                    // progress 0 and an empty error text, must all be in the key before the
                    // uploader process starts.
                    RegistryKey regKey = Registry.CurrentUser.CreateSubKey(REGKEY);
                    if (regKey != null)
                    {
                        regKey.SetValue("title", title);
                        regKey.SetValue("description", description);
                        regKey.SetValue("category", category);
                        regKey.SetValue("tags", tags);
                        regKey.SetValue("filePass", filePass);
                        regKey.SetValue("private_setting", private_setting == true ? 1 : 0);
                        regKey.SetValue("status", (int)STATUS_UPLOADING);
                        regKey.SetValue("progress", 0);
                        regKey.SetValue("errormsg", "");
                        regKey.Close();

                        System.Threading.Thread.Sleep(500);
                        // The executable is found in the directory of this assembly, not the
                        // current working directory.
                        string dirPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                        dbg("InsertVideo - path = " + dirPath);

                        string exePath = Path.Combine(dirPath, "MovieUpload.exe");
                        dbg("InsertVideo - exepath = " + exePath);

                        dbg("InsertVideo - Start(MovieUpload.exe)");
                        Process.Start(exePath);

                        dbg("InsertVideo - Thread");
                        // Update runs on its own thread, so InsertVideo returns without waiting
                        // for the upload to finish.
                        Thread updateThread = new Thread(new ThreadStart(Update));
                        updateThread.Start();

                        // Uploading is set only after both starts succeed, so an exception earlier
                        // leaves status failed with the exception message in ST_errorText.
                        ST_satus = STATUS_UPLOADING;
                        ST_satus_local = STATUS_UPLOADING;
                    }
                }
                catch (Exception ex)
                {
                    dbg("Exception! (InsertVideo) " + ex);
                    ST_errorText = ex.Message;
                }
            }
            dbg("InsertVideo -end " + ST_satus);
            // This is true on every path, so callers learn the outcome only by polling the status.
            return true;
        }
        #endregion

        /* レジストリからステータス取得 */
        static void updateStatus()
        {
            dbg("updateStatus");
            try
            {
                // OpenSubKey returns null when the key does not exist, and then no field changes.
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey(REGKEY);
                if (regKey != null)
                {
                    // The upload program stores these as DWORDs, so each is unboxed to int, and the
                    // status is then narrowed to short. A missing value unboxes null and throws,
                    // which the catch absorbs, leaving the previous status and progress in place.
                    ST_satus_local = (short)(int)regKey.GetValue("status");
                    ST_progress = (int)regKey.GetValue("progress");
                    ST_errorText = (string)regKey.GetValue("errormsg");
                    regKey.Close();
                }
            }
            catch (Exception ex)
            {
                dbg("Exception! updateStatus  " + ex);
            }
            dbg("updateStatus -end ");
        }

        /* 中止フラグをレジストリに設定 */
        static void setCancelFlag(bool f)
        {
            // The field is set before the registry write, so it holds the new value even if
            // writing fails.
            b_cancelFlag = f;
            try
            {
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(REGKEY);
                if (regKey != null)
                {
                    regKey.SetValue("cancelflag", f == true ? 1 : 0);
                    regKey.Close();
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        /* 状態照会＆再送信 */
        static void Update()
        {
            // Counts attempts, and the outer loop allows at most two.
            int count = 0;
            dbg("Update - start");

            // A retry happens only when ST_satus is still uploading. For example, if the first
            // attempt reads status 0, the inner loop breaks, count becomes 1, and a second process
            // starts, while a success sets ST_satus to 2 and ends the loop.
            do  /* 2回試行する ※起動タイミングによってはタグ送信が間に合わずアップロードが開始されないため */
            {
                /* MovieUploadを再起動（再試行） */
                if (count > 0)
                {
                    dbg("Update - retry");
                    /* 前回の失敗ステータスが残っていると再起動を待たずに終わるため、送信中に戻す */
                    RegistryKey regKey = Registry.CurrentUser.CreateSubKey(REGKEY);
                    regKey.SetValue("status", (int)STATUS_UPLOADING);
                    regKey.Close();
                    Process.Start(Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "MovieUpload.exe"));
                }

                while (true)
                {
                    // The registry is polled every 300 ms until the status leaves uploading or a
                    // cancel is requested.
                    System.Threading.Thread.Sleep(300);
                    updateStatus();
                    dbg("Update - ST_progress = " + ST_progress);
                    dbg("Update - ST_satus = " + ST_satus);
                    dbg("Update - ST_satus_local = " + ST_satus_local);

                    if (ST_satus_local == MovieUploader1.STATUS_SUCCESS)
                    {
                        /* 送信成功なのでアップロードも成功にする。 */
                        ST_satus = MovieUploader1.STATUS_SUCCESS;
                    }

                    /* 残りのループ状態を確認する上での条件 */
                    if (ST_satus_local != STATUS_UPLOADING || b_cancelFlag)
                        break;      /* 終わる or 中止する */
                }

                count++;

            } while (ST_satus == STATUS_UPLOADING && b_cancelFlag == false && count < 2);

            // The final public status is whatever the registry last reported: failed or success.
            // After a cancel it stays failed, as UploadCancel set it.
            ST_satus = b_cancelFlag ? STATUS_FAILED : ST_satus_local;

            dbg("Update - end ");
        }

        /* debug */
        static void dbg(string msg)
        {
            // The message goes to the registered trace listeners.
            System.Diagnostics.Trace.WriteLine(msg);
        }
    }
}
