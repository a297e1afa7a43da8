/*
 * Starts the Windows Forms app with visual styles and runs the Account form from the Forms
 * namespace until it closes.
 */
using DocabDbControl.Forms;
using System;
using System.Windows.Forms;

namespace DocabDbControl
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Account());
        }
    }
}
