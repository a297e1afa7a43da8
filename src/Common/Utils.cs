using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using DocabDbControl.Common;

namespace DocabDbControl.Common
{
    public static class Utils
    {
        /// <summary>
        /// ログオンユーザのSIDを取得する
        /// </summary>
        /// <returns></returns>
        public static string GetLogonUserSid()
        {
            try
            {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                return wi.User.ToString();
            }
            catch (NotImplementedException)
            {
                // Mono implements no WindowsIdentity.User; the logon user's name stands for the SID there.
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception)
            {
                // Null rather than throwing when the identity or its SID cannot be read.
                return null;
            }
        }

        /// <summary>
        /// コマンドラインを起動する
        /// </summary>
        /// <param name="command"></param>
        /// <param name="args"></param>
        /// <param name="workingDir"></param>
        /// <param name="wait"></param>
        /// <returns></returns>
        public static int CallCommandLine(string command, string args, string workingDir, bool wait)
        {
            var psInfo = new ProcessStartInfo();
            psInfo.FileName = command;
            psInfo.RedirectStandardInput = false;
            // Standard output is not read, so it is not redirected: a full pipe would block the child.
            psInfo.RedirectStandardOutput = false;
            psInfo.UseShellExecute = false;
            psInfo.CreateNoWindow = true;
            psInfo.Arguments = args;
            if (!string.IsNullOrEmpty(workingDir))
            {
                psInfo.WorkingDirectory = workingDir;
            }
            using (Process p = Process.Start(psInfo))
            {
                if (wait)
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            // Without wait the return is always 0, not an exit code.
            return 0;
        }

        /// <summary>
        /// 指定したプロセスが終了するまで待つ
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="waitTimeout"></param>
        /// <returns></returns>
        public static bool ProcessWait(string processName, int waitTimeout)
        {
            DateTime dt = DateTime.Now;
            // waitTimeout is in seconds; polling is every 5 s, so a 30 s timeout checks about
            // seven times.
            TimeSpan ts = new TimeSpan(0, 0, waitTimeout);
            bool isEnded = false;

            // 指定したプロセスが起動しているか確認する
            do
            {
                Process[] ps = Process.GetProcessesByName(processName);
                if (ps.Length == 0)
                {
                    isEnded = true;
                    break;
                }
                // Skip the sleep once the timeout has passed so the loop ends promptly.
                if ((DateTime.Now - dt) < ts)
                {
                    Thread.Sleep(5000);
                }
            }
            while ((DateTime.Now - dt) < ts);

            // 最終的に指定したプロセスが終了しているか確認する
            if (Process.GetProcessesByName(processName).Length == 0)
            {
                isEnded = true;
            }
            else
            {
                isEnded = false;
            }
            return isEnded;
        }

        /// <summary>
        /// ファイルのハッシュ値を取得する
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string CreateFileHash(string filePath)
        {
            byte[] hash;
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // Sharing read, write and delete lets a file still open in another program be hashed;
            // its content may change while being read.
            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                hash = md5.ComputeHash(stream);
            }
            // The result is 32 lowercase hex characters of the MD5 digest.
            return BitConverter.ToString(hash).Replace("-", "").ToLower();
        }
    }
}
