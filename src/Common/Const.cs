/*
 * Holds shared constants: the install-info file name, the message box title, the event log source
 * name, the log folder under the common application data folder, the log file name pattern with
 * one placeholder, and a wait in seconds.
 */
using System.IO;
using System.Windows.Forms;

namespace DocabDbControl.Common
{
	public static class Const
	{
		/// <summary>どこでもキャビネットクライアントインストール情報フォルダー内の設定ファイル名</summary>
		public const string CONFIGFILE = "InstallInfo.DocabClient.xml";
        /// <summary>メッセージ表示用</summary>
		public static string MSGBOX_TITLE = Properties.Resources.AppName + " DB更新ツール";

        /// <summary>イベントログソース名</summary>
        public static string EVENTLOG_SOURCE_NAME = "DocabDbControl";
        /// <summary>ログフォルダ</summary>
        public static string LOG_DIR = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), Application.CompanyName, Application.ProductName, "log");
        /// <summary>ログファイル名</summary>
        public static string LOG_FILE = "DocabDbControl_{0}.txt";
        /// <summary>起動間隔(秒)</summary>
        public static int SERVICE_WAITTIME = 30;
    }
}
