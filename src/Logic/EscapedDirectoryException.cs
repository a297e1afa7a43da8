/*
 * Thrown by EscapeDirectory when the escape folder already exists; the message names that folder.
 */
using System;

namespace DocabDbControl.Logic
{
    /// <summary>
    /// 退避フォルダが既に存在していた場合に送出する例外
    /// </summary>
    public class EscapedDirectoryException : ApplicationException
    {
        public EscapedDirectoryException(string message)
            : base(message)
        {
        }
    }
}
