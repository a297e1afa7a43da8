/*
 * Stops and starts the client process by name. Stop returns at once when no such process runs.
 * Otherwise it kills each matching process and waits up to Const.SERVICE_WAITTIME for all of them
 * to exit, throwing ApplicationException if any remains. Start launches the executable from the
 * entry assembly's folder without a window.
 */
using DocabDbControl.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace DocabDbControl.Logic
{
    /// <summary>
    /// どこでもキャビネットクライアントに関わる処理を提供する
    /// </summary>
    public static class DocabService
    {

        /// <summary>
        /// どこでもキャビネットサービスを停止する
        /// </summary>
        /// <exception cref="ApplicationException">サービスの停止処理が失敗した場合</exception>
        public static void Stop()
        {
            // すでにドコキャビアプリケーションが起動していないかどうか確認
            if(Utils.ProcessWait("DocodemoCabinet", 0))
            {
                // プロセスが見つからなかったので、停止済みとみなして処理を流す
                return;
            }

            // Kill only requests termination; the wait below is what confirms the processes are
            // gone.
            var procs = System.Diagnostics.Process.GetProcessesByName("DocodemoCabinet");
            foreach (var x in procs)
                x.Kill();

            bool stop_ok = Utils.ProcessWait("DocodemoCabinet", Const.SERVICE_WAITTIME);

            if (!stop_ok)
            {
                throw new ApplicationException("プロセスが規定時間以内に終了しませんでした。");
            }
        }

        /// <summary>
        /// どこでもキャビネットサービスを起動する
        /// </summary>
        public static void Start()
        {
            // アプリケーションのフォルダを探す
            Assembly myAssembly = Assembly.GetEntryAssembly();
            string path = myAssembly.Location;
            // UseShellExecute false runs the file directly, which CreateNoWindow needs in order to
            // take effect.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = Path.Combine(Path.GetDirectoryName(path), "DocodemoCabinet.exe"),
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            Process.Start(info);
        }
    }
}
