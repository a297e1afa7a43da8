// Stand-in for the cabinet sync client, a host program that cannot run here: it registers one
// account on this PC as the client would, so that DocabDbControl has accounts to work on.
// Usage: mono RegisterAccount.exe <userId> <cabinetFolder>; it prints the account's GUID.
using System;
using System.Data.SQLite;
using System.IO;
using Microsoft.Win32;
using DocabDbControl.Common;

namespace RegisterAccount
{
    public static class Program
    {
        /// <summary>DocabDbControl's company and product name, under which the client keeps its state.</summary>
        private const string NAME = "DocabDbControl";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: RegisterAccount.exe <userId> <cabinetFolder>");
                return 2;
            }
            Console.WriteLine(Register(args[0], args[1]));
            return 0;
        }

        /// <summary>
        /// アカウントを登録する
        /// </summary>
        /// <param name="userId">ユーザID</param>
        /// <param name="cabinetFolder">キャビネットフォルダ</param>
        /// <returns>GUID</returns>
        public static Guid Register(string userId, string cabinetFolder)
        {
            Guid guid = Guid.NewGuid();
            string sid = Utils.GetLogonUserSid();
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), NAME, NAME);
            string docabDir = Path.GetFullPath(cabinetFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dataDir);

            // レジストリ: AccountNumberを1つ増やし、そのスロットにアカウントを書く
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(string.Format(@"software\{0}\{0}", NAME)))
            {
                int number = Convert.ToInt32(key.GetValue("AccountNumber", 0)) + 1;
                key.SetValue("AccountNumber", number);
                using (RegistryKey slot = key.CreateSubKey(string.Format("Account{0:D5}", number)))
                {
                    slot.SetValue("AccountID", userId);
                    slot.SetValue("SID", sid);
                    slot.SetValue("GUID", guid.ToString());
                }
            }

            // アカウントDB
            Execute(Path.Combine(dataDir, guid + "_account.db"),
                "CREATE TABLE ACCOUNT (USER_ID TEXT PRIMARY KEY, SID TEXT, GUID TEXT, PASSWORD TEXT, DOCAB_DIR TEXT,"
                + " BUCKET_NAME TEXT, SSO_SESSION_ID TEXT, CERTIFICATION_SECRET_KEY TEXT, CERTIFICATION_PASSWORD TEXT,"
                + " CERTIFICATION_FILE TEXT, IS_SECURE INTEGER NOT NULL DEFAULT 0, CREATE_DATE TEXT, MODIFY_DATE TEXT,"
                + " LOGIN_FLG INTEGER NOT NULL DEFAULT 0);"
                + " INSERT INTO ACCOUNT (USER_ID, SID, GUID, DOCAB_DIR) VALUES (@p0, @p1, @p2, @p3);",
                userId, sid, guid.ToString(), docabDir);

            // オブジェクトDB: 方向0と方向1のジョブ
            CreateObjectDb(Path.Combine(dataDir, guid + "_object.db"), "upload", "download", "upload2", "download2");

            // クライアントのインストール情報と、そのテンプレートのobject.db
            string installPath = Path.Combine(dataDir, "DocodemoCabinetClient");
            if (!File.Exists(Path.Combine(installPath, "object.db")))
            {
                Directory.CreateDirectory(installPath);
                CreateObjectDb(Path.Combine(installPath, "object.db"), "template-upload", "template-download");
            }
            new System.Xml.Linq.XElement("InstallInfo", new System.Xml.Linq.XElement("InstallPath", installPath))
                .Save(Path.Combine(dataDir, Const.CONFIGFILE));

            // キャビネットフォルダとdesktop.ini
            Directory.CreateDirectory(docabDir);
            File.WriteAllText(Path.Combine(docabDir, "desktop.ini"), string.Format(
                "[.ShellClassInfo]\r\n[DocabShellExt]\r\nCabinet = {0}\r\nAccount = {{{1}}}\r\n", docabDir, guid));

            return guid;
        }

        /// <summary>
        /// jobdataを作り、方向0と方向1の行を交互に入れる
        /// </summary>
        private static void CreateObjectDb(string path, params string[] jobPaths)
        {
            Execute(path, "CREATE TABLE jobdata (id INTEGER PRIMARY KEY AUTOINCREMENT, direction INTEGER, path TEXT)");
            for (int i = 0; i < jobPaths.Length; i++)
            {
                Execute(path, "INSERT INTO jobdata (direction, path) VALUES (@p0, @p1)", i % 2, jobPaths[i]);
            }
        }

        private static void Execute(string path, string sql, params object[] values)
        {
            using (var connect = new SQLiteConnection(string.Format("data source=\"{0}\"", path)))
            {
                connect.Open();
                using (var command = connect.CreateCommand())
                {
                    command.CommandText = sql;
                    for (int i = 0; i < values.Length; i++)
                    {
                        command.Parameters.AddWithValue("@p" + i, values[i]);
                    }
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
