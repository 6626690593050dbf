// スタブ: アップロードプログラム MovieUpload.exe と動画サイトの代役。
// MovieUploader1 と同じレジストリキーでやりとりし、動画を MovieUpload.exe の横の
// uploaded フォルダへ少しずつコピーする（このフォルダが動画サイトの代わり）。
using System;
using System.IO;
using System.Threading;

using Microsoft.Win32;

namespace MovieUpload
{
    class Program
    {
        private const short STATUS_FAILED = 0;
        private const short STATUS_UPLOADING = 1;
        private const short STATUS_SUCCESS = 2;
        private const string FILE_NOT_FOUND = "ファイルが見つかりません";
        private const string UPLOAD_CANCELED = "アップロードを中止しました";
        private const string REGKEY = @"Software\SYTEMEX\VelsaRix\mvup";
        private const int CHUNK_SIZE = 256 * 1024;

        #region 動画をアップロードする
        static void Main()
        {
            setValue("status", (int)STATUS_UPLOADING);
            setValue("progress", 0);
            setValue("errormsg", "");

            string filePass = (string)getValue("filePass");
            string details = "title=" + getValue("title") + "\r\ndescription=" + getValue("description")
                + "\r\ncategory=" + getValue("category") + "\r\ntags=" + getValue("tags")
                + "\r\nprivate=" + getValue("private_setting") + "\r\n";

            FileStream src;
            try
            {
                src = File.OpenRead(filePass);
            }
            catch (Exception)
            {
                fail(FILE_NOT_FOUND);
                return;
            }

            string dirPath = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "uploaded");
            Directory.CreateDirectory(dirPath);
            string destPath = Path.Combine(dirPath, Path.GetFileName(filePass));
            bool canceled = false;
            using (src)
            using (FileStream dest = File.Create(destPath))
            {
                byte[] buffer = new byte[CHUNK_SIZE];
                long sent = 0;
                while (sent < src.Length)
                {
                    /* 中止要求を確認する（値が無ければ0） */
                    if (Convert.ToInt32(getValue("cancelflag") ?? 0) == 1)
                    {
                        canceled = true;
                        break;
                    }
                    int n = src.Read(buffer, 0, buffer.Length);
                    dest.Write(buffer, 0, n);
                    sent += n;
                    setValue("progress", (int)(sent * 100 / src.Length));
                    Thread.Sleep(100);  /* 通信の代わり */
                }
            }
            if (canceled)
            {
                File.Delete(destPath);
                fail(UPLOAD_CANCELED);
                return;
            }
            File.WriteAllText(destPath + ".txt", details);
            setValue("progress", 100);
            setValue("status", (int)STATUS_SUCCESS);
        }
        #endregion

        /* 失敗を知らせる */
        static void fail(string msg)
        {
            setValue("errormsg", msg);
            setValue("status", (int)STATUS_FAILED);
        }

        /* レジストリから値を取得 */
        static object getValue(string name)
        {
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(REGKEY);
            object value = regKey.GetValue(name);
            regKey.Close();
            return value;
        }

        /* レジストリに値を設定 */
        static void setValue(string name, object value)
        {
            RegistryKey regKey = Registry.CurrentUser.CreateSubKey(REGKEY);
            regKey.SetValue(name, value);
            regKey.Close();
        }
    }
}
