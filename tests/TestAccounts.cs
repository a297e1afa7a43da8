using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using DocabDbControl.Common;
using Xunit;

// The tests share the registry key and the data folder with the program, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DocabDbControl.Tests
{
    /// <summary>
    /// Registers accounts through the client stand-in in a temporary folder, and on Dispose
    /// removes what it wrote: its registry slots, its files in the data folder and its cabinets.
    /// </summary>
    internal sealed class TestAccounts : IDisposable
    {
        /// <summary>The program's key and data folder (its log folder's parent).</summary>
        public const string SettingKey = @"software\DocabDbControl\DocabDbControl";
        public static readonly string DataDir = Path.GetDirectoryName(Const.LOG_DIR);

        private readonly int accountNumber = Config.AccountNumber;
        private readonly bool hadInstallInfo = File.Exists(Path.Combine(DataDir, Const.CONFIGFILE));
        public readonly string Root = Path.Combine(Path.GetTempPath(), "docab-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// アカウントを登録し、そのGUIDを返す
        /// </summary>
        public Guid Add(string userId)
        {
            return RegisterAccount.Program.Register(userId, Path.Combine(this.Root, userId));
        }

        /// <summary>
        /// 最後に登録したアカウントのスロットに値を書く
        /// </summary>
        public void SetLastSlotValue(string name, string value)
        {
            using (RegistryKey slot = Registry.LocalMachine.OpenSubKey(string.Format(@"{0}\Account{1:D5}", SettingKey, Config.AccountNumber), true))
            {
                slot.SetValue(name, value);
            }
        }

        /// <summary>
        /// ログを閉じて読み、削除する
        /// </summary>
        public static string[] ReadLog()
        {
            Log log = Log.CreateInstance();
            log.CloseLogFile();
            string path = Path.Combine(log.LogDir, log.LogFile);
            string[] lines = File.ReadAllLines(path, Encoding.GetEncoding("Shift_JIS"));
            File.Delete(path);
            return lines;
        }

        public void Dispose()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingKey, true))
            {
                for (int i = this.accountNumber + 1; i <= Config.AccountNumber; i++)
                {
                    string slot = string.Format("Account{0:D5}", i);
                    using (RegistryKey account = key.OpenSubKey(slot))
                    {
                        foreach (string file in Directory.GetFiles(DataDir, account.GetValue("GUID") + "_*"))
                        {
                            File.Delete(file);
                        }
                    }
                    key.DeleteSubKeyTree(slot);
                }
                key.SetValue("AccountNumber", this.accountNumber);
            }
            if (!this.hadInstallInfo && File.Exists(Path.Combine(DataDir, Const.CONFIGFILE)))
            {
                File.Delete(Path.Combine(DataDir, Const.CONFIGFILE));
                Directory.Delete(Path.Combine(DataDir, "DocodemoCabinetClient"), true);
            }
            if (Directory.Exists(this.Root))
            {
                Directory.Delete(this.Root, true);
            }
        }
    }
}
