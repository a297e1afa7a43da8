using System;
using System.IO;
using System.Globalization;
using System.Text;

namespace DocabDbControl.Common
{
	/// <summary>
	/// Process-wide single log; every CreateInstance caller shares one file and one stream.
	/// </summary>
	public class Log : IDisposable
	{
		private static Log s_instance = null;

		private string m_logDir;
		private string m_fileName;
		private StreamWriter m_stream = null;

		public string LogDir { get { return m_logDir; } }
		public string LogFile { get { return m_fileName; } }
		public bool IsLogFileOpened { get { return ( m_stream != null ); } }

		private Log( string logDir )
		{
			m_logDir = logDir;
			m_stream = null;
		}

		public static Log CreateInstance()
		{
			// Not thread-safe: two threads calling this at once could each build an instance.
			if ( s_instance == null )
			{
                s_instance = new Log(Const.LOG_DIR);
			}
			return s_instance;
		}

		/// <summary>
		/// ログファイルを作成しオープンする
		/// </summary>
		private void CreateLogFile()
		{
			if ( !Directory.Exists( m_logDir ) ) { Directory.CreateDirectory( m_logDir ); }
            // One file per open, named by second, e.g. DocabDbControl_20240131_093005.txt; a
            // reopen within the same second appends to it.
            m_fileName = string.Format(Const.LOG_FILE, DateTime.Now.ToString("yyyyMMdd_HHmmss", DateTimeFormatInfo.InvariantInfo));
            string path = Path.Combine( m_logDir, m_fileName );

			// Shift_JIS keeps the Japanese text readable by local tools; append=true keeps the
			// entries of a file of the same name.
			m_stream = new StreamWriter( path, true, Encoding.GetEncoding( "Shift_JIS" ) );
		}


		/// <summary>
		/// 1行 書きこむ
		/// </summary>
		/// <param name="text"></param>
		public void Write( string text )
		{
			Write( text, null );
		}
		/// <summary>
		/// 1行 書きこむ
		/// </summary>
		/// <param name="text"></param>
		/// <param name="ex"></param>
		public void Write( string text, Exception ex )
		{
			string exText = "";
			if( ex != null ) { exText = string.Format( "\r\n{0}\r\n{1}\r\n,{2}", ex.Message, ex.Source, ex.StackTrace ); }

			lock ( this )
			{
				// The file is opened lazily on the first write, so LogFile stays null until
				// something is written.
				if ( m_stream == null ) { this.CreateLogFile(); }

				m_stream.WriteLine( text + exText );
				// Flushed on every line so the log survives a crash mid-run.
				m_stream.Flush();
			}
		}

		/// <summary>
		/// ステップ開始ログを記録する
		/// </summary>
		/// <param name="stepName">ステップ名</param>
		public void WriteStepStartLog( string stepName )
		{
			this.Write( string.Format(
					"{0}\t{1}[開始]\t",
					DateTime.Now.ToString( "yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo ),
					stepName
				)
			);
		}
		
		/// <summary>
		/// ステップ終了ログを記録する
		/// </summary>
		/// <param name="stepName">ステップ名</param>
		/// <param name="success">[True=成功][False=失敗]</param>
		public void WriteStepEndLog( string stepName, bool success )
		{
			this.Write( string.Format(
					"{0}\t{1}[終了]\t{2}",
					DateTime.Now.ToString( "yyyy/MM/dd HH:mm:ss", DateTimeFormatInfo.InvariantInfo ),
					stepName,
					( success ) ? "OK" : "NG"
				)
			);
		}

        /// <summary>
        /// ファイルチェックログを記録する
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <param name="size">ファイルサイズ</param>
        /// <param name="fileHash">ハッシュ値</param>
        /// <param name="lastModifiedDate">最終編集日</param>
        public void WriteCheckLog(string path, string size, string fileHash, string lastModifiedDate)
        {
            // Fields are not quoted, so a path containing a comma splits into extra columns.
            this.Write(string.Format(
                    "{0},{1},{2},{3}",
                    path, size, fileHash, lastModifiedDate)
            );
        }

        /// <summary>
        /// ログファイルを閉じる
        /// </summary>
        public void CloseLogFile()
		{
			if ( m_stream != null )
			{
				m_stream.Flush();
				m_stream.Close();
				m_stream = null;
			}
		}

		#region IDisposable メンバ

		public void Dispose()
		{
			// Dispose only closes the stream; the singleton survives, and the next Write opens a
			// fresh, newly named file.
			this.CloseLogFile();
		}

		#endregion


	}
}
