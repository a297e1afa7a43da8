/*
 * Declares the kernel32 GetPrivateProfileString call for reading a value from an INI file; the
 * caller passes a StringBuilder of nSize characters and gets back the count copied.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DocabDbControl.Common
{
    public static class WinApi
    {
        [DllImport("KERNEL32.DLL", CharSet = CharSet.Unicode)]
        public static extern UInt32 GetPrivateProfileString(
            string lpAppName,					// セクション名
            string lpKeyName,					// キー名
            string lpDefault,					// デフォルトの文字列
            StringBuilder lpReturnedString,	// 取得した文字列
            UInt32 nSize,						// 格納するバッファのサイズ
            string lpFileName					// INIファイルへのパス
            );
    }
}
