/*
 * Lists the accounts of the logged-on Windows user. GetAccounts walks the numbered account slots
 * in Config and keeps those with an ID, a SID equal to the current user's, a GUID and no deleted
 * flag. For each kept slot it loads the per-account SQLite file <GUID>_account.db from the
 * application's CommonApplicationData folder. GetAccountByGUID reads that file's ACCOUNT table
 * through LINQ to SQL, using the mapping in the Account class below, and CheckDBFile and
 * GetAccountConnectionString build the same file path. Missing files and failing loads leave an
 * account out instead of stopping the walk.
 */
using DocabDbControl.Common;
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

namespace DocabDbControl.Model
{
    /// <summary>
    /// アカウント
    /// </summary>
    public class DocabAccount
    {
        /// <summary>
        /// GUID
        /// </summary>
        private Guid guid;
        /// <summary>
        /// GUID
        /// </summary>
        public Guid Guid
        {
            get { return this.guid; }
            set { this.guid = value; }
        }

        /// <summary>
        /// ユーザID
        /// </summary>
        private string userId;
        /// <summary>
        /// ユーザID
        /// </summary>
        public string UserId
        {
            get { return this.userId; }
            set { this.userId = value; }
        }

        /// <summary>
        /// パスワード
        /// </summary>
        private string password;
        /// <summary>
        /// パスワード
        /// </summary>
        public string Password
        {
            get { return this.password; }
            set { this.password = value; }
        }

        /// <summary>
        /// どこでもキャビネットのディレクトリ
        /// </summary>
        private string docabDirectory;
        /// <summary>
        /// どこでもキャビネットのディレクトリ
        /// </summary>
        public string DocabDirectory
        {
            get { return this.docabDirectory; }
            set { this.docabDirectory = value; }
        }

        /// <summary>
        /// コンストラクタ
        /// プロパティ初期化のみ行うとき用
        /// </summary>
        public DocabAccount()
        {
        }

        /// <summary>
        /// プライベートコンストラクタ
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <param name="userId">ユーザID</param>
        /// <param name="password">パスワード</param>
        /// <param name="docabDirectory">DOCAB_DIR</param>
        private DocabAccount(Guid guid, string userId, string password, string docabDirectory)
        {
            this.guid = guid;
            this.userId = userId;
            this.password = password;
            this.docabDirectory = docabDirectory;
        }

        /// <summary>
        /// ACCOUNT DBからアカウント一覧を取得する
        /// </summary>
        /// <returns></returns>
        public static List<DocabAccount> GetAccounts()
        {

            List<DocabAccount> accounts = new List<DocabAccount>();

            string sid = Utils.GetLogonUserSid();
            // Slots are numbered from 1 to AccountNumber inclusive; a count of 0 yields an empty
            // list.
            int count = Config.AccountNumber;
            for (int i = 1; i <= count; i++)
            {
                string accountId = Config.GetAccountID(i);
                if (string.IsNullOrEmpty(accountId))
                {
                    continue;
                }
                // A slot is skipped as soon as any check fails. The SID test limits the list to
                // accounts of the user running this process.
                string curSid = Config.GetSID(i);
                if (string.IsNullOrEmpty(curSid))
                {
                    continue;
                }
                if (sid != curSid)
                {
                    continue;
                }
                string guid = Config.GetAccountGUID(i);
                if (string.IsNullOrEmpty(guid))
                {
                    continue;
                }
                // Accounts flagged as deleted are left out even when their database file still
                // exists.
                bool deleted = Config.GetAccountDeleted(i);
                if (deleted)
                {
                    continue;
                }

                // GUIDファイル存在チェックを行う
                DocabAccount account = null;
                // A failure while reading one account's database is shown in a message box with
                // its message, source and stack trace. That account is skipped and the loop goes
                // on with the next slot.
                try
                {
                    account = DocabAccount.GetAccountByGUID(guid);
                }
                catch (Exception e)
                {
                    string msg = string.Format("アカウント導出({0})で例外が発生しました。",
                        guid);
                    msg = msg + string.Format("\r\n{0}\r\n{1}\r\n,{2}",
                    e.Message,
                    e.Source,
                    e.StackTrace);
                    MessageBox.Show(msg, Const.MSGBOX_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Error);

                }
                // account is null when the database file is missing or its ACCOUNT table is empty.
                if (account != null)
                {
                    accounts.Add(account);
                }
            }

            return accounts;
        }

        /// <summary>
        /// GUIDからアカウントを取得する
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <returns>アカウント情報</returns>
        public static DocabAccount GetAccountByGUID(string guid)
        {
            DocabAccount account = null;
            // Returns null without opening anything when <GUID>_account.db is absent.
            if (CheckDBFile(guid))
            {
                // The connection is not opened explicitly. DataContext opens it when the table is
                // enumerated, and both are disposed at the end of the block.
                using (var connect = new SQLiteConnection(GetAccountConnectionString(guid)))
                using (var context = new DataContext(connect))
                {
                    // Every row of ACCOUNT is read. If there are several rows, each one replaces
                    // the last, so the final row wins.
                    var accounts = context.GetTable<Account>();
                    foreach (Account dbAccount in accounts)
                    {
                        account = new DocabAccount();
                        // Only the directory, user ID and GUID are copied, so Password stays null.
                        // new Guid throws a FormatException on a malformed GUID column, which
                        // GetAccounts catches.
                        account.DocabDirectory = dbAccount.DocabFolder;
                        account.UserId = dbAccount.ID;
                        account.Guid = new Guid(dbAccount.GUID);
                    }
                }
            }

            return account;
        }

        /// <summary>
        /// アカウント用SQLiteの接続文字列を取得する
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <returns>アカウント用SQLiteの接続文字列</returns>
        private static string GetAccountConnectionString(string guid)
        {
            // For a GUID value g, the data source is
            // "<CommonApplicationData>\<CompanyName>\<ProductName>\g_account.db", quoted so the
            // path may contain spaces. The remaining keys set a 300-second default timeout,
            // ReadCommitted isolation, pooling, and the page and cache sizes.
            string connectionString = @"data source=""{0}\{1}{2}"";default timeout=300;enlist=false;default isolationlevel=ReadCommitted;pooling=true;page size=2048;cache size=5000;";

            connectionString = string.Format(connectionString,
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Application.CompanyName,
                    Application.ProductName),
                guid,
                "_account.db");


            return connectionString;
        }

        /// <summary>
        /// 接続文字列の確認を行う
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <returns>接続可能/否</returns>
        private static bool CheckDBFile(string guid)
        {
            // Builds the same path as GetAccountConnectionString, so the existence test checks the
            // file that is later opened.
            if (File.Exists(
                string.Format(@"{0}\{1}{2}",
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Application.CompanyName,
                    Application.ProductName),
                guid,
                "_account.db")))
            {
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// アカウント
    /// </summary>
    [Table(Name = "ACCOUNT")]
    public class Account
    {
        /// <summary>
        /// ユーザID
        /// </summary>
        [Column(Name = "USER_ID", IsPrimaryKey = true)]
        public string ID { get; set; }

        /// <summary>
        /// Windows絶対識別子
        /// </summary>
        [Column(Name = "SID")]
        public string SID { get; set; }

        /// <summary>
        /// どこでもゲートGUID
        /// </summary>
        [Column(Name = "GUID")]
        public string GUID { get; set; }

        /// <summary>
        /// パスワード
        /// </summary>
        [Column(Name = "PASSWORD")]
        public string Password { get; set; }

        /// <summary>
        /// どこでもゲートフォルダー
        /// </summary>
        [Column(Name = "DOCAB_DIR")]
        public string DocabFolder { get; set; }

        /// <summary>
        /// バケット名
        /// </summary>
        [Column(Name = "BUCKET_NAME")]
        public string BucketName { get; set; }

        /// <summary>
        /// SSOセッションID
        /// </summary>
        [Column(Name = "SSO_SESSION_ID")]
        public string SSOSessionID { get; set; }

        /// <summary>
        /// 証明書秘密鍵
        /// </summary>
        [Column(Name = "CERTIFICATION_SECRET_KEY")]
        public string CertificationSecretKey { get; set; }

        /// <summary>
        /// 証明書パスワード
        /// </summary>
        [Column(Name = "CERTIFICATION_PASSWORD")]
        public string CertificationPassword { get; set; }

        /// <summary>
        /// 証明書ファイル名
        /// </summary>
        [Column(Name = "CERTIFICATION_FILE")]
        public string CertificationFile { get; set; }

        /// <summary>
        /// Secure設定
        /// </summary>
        [Column(Name = "IS_SECURE")]
        public int IsSecure { get; set; }

        /// <summary>
        /// 作成日
        /// </summary>
        [Column(Name = "CREATE_DATE")]
        public string CreateDate { get; set; }

        /// <summary>
        /// 更新日
        /// </summary>
        [Column(Name = "MODIFY_DATE")]
        public string ModifyDate { get; set; }

        /// <summary>
        /// ログインフラグ
        /// </summary>
        [Column(Name = "LOGIN_FLG")]
        public int LogInFlg { get; set; }

    }
}
