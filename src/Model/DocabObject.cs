/*
 * Works on the per-account object database <GUID>_object.db, kept beside the account databases in
 * the application's CommonApplicationData folder. DeleteObjects replaces that database with a
 * fresh copy of object.db from the install folder. UpdateObjects deletes the jobdata rows with
 * direction 1 in one transaction and resets their autoincrement counter. CheckDBFile and
 * GetAccountConnectionString derive the same file path from the account GUID, while a DocabObject
 * itself only carries a path relative to the cabinet folder.
 */
using DocabDbControl.Common;
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DocabDbControl.Model
{

    /// <summary>
    /// オブジェクト
    /// </summary>
    public class DocabObject
    {
        /// <summary>
        /// コンストラクタ
        /// プロパティ初期化のみ行うとき用
        /// </summary>
        public DocabObject()
        {
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="path">オブジェクトの相対パス</param>
        public DocabObject(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// オブジェクトのパス(相対パス)
        /// </summary>
        private string path;

        /// <summary>
        /// オブジェクトのパス(相対パス)
        /// </summary>
        public string Path
        {
            get { return this.path; }
            set { this.path = value; }
        }

        /// <summary>
        /// アカウントに存在するオブジェクトを削除する
        /// </summary>
        /// <param name="account">アカウント</param>
        public static void DeleteObjects(DocabAccount account)
        {
            // 現在のオブジェクトファイルを削除
            string dataRoot = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Application.CompanyName,
                Application.ProductName);
            // The pattern "<GUID>_object.db*" matches the database itself and any file whose name
            // continues it, searching the top folder only.
            string[] objectDbFiles = Directory.GetFiles(dataRoot, account.Guid.ToString() + "_object.db*", SearchOption.TopDirectoryOnly);
            foreach (string path in objectDbFiles)
            {
                File.Delete(path);
            }

            // クライアントからオブジェクトファイルを取得、アカウントオブジェクトファイルにコピー
            string installXmlPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Application.CompanyName,
                Application.ProductName,
                Const.CONFIGFILE);

            // The install path comes from the config file's InstallInfo/InstallPath element. If
            // the file or the element is missing, this throws after the old files are already
            // gone.
            XDocument xml = XDocument.Load(installXmlPath);

            XElement element = xml.XPathSelectElement("InstallInfo/InstallPath");
            // File.Copy does not overwrite; it succeeds here because the delete above removed the
            // target name.
            File.Copy(System.IO.Path.Combine(element.FirstNode.ToString(), "object.db"),
                System.IO.Path.Combine(dataRoot, account.Guid.ToString() + "_object.db"));
        }

        /// <summary>
        /// アカウントに存在するオブジェクトを登録する
        /// </summary>
        /// <param name="log">ログ</param>
        /// <param name="account">アカウント</param>
        /// <returns>結果</returns>
        public static long UpdateObjects(Log log, DocabAccount account)
        {
            string accountGuid = account.Guid.ToString();
            long ret = 0;
            long ret2 = 0;
            // Without the database file, nothing runs and 0 is returned.
            if (CheckDBFile(accountGuid))
            {
                using (var connect = new SQLiteConnection(GetAccountConnectionString(accountGuid)))
                {
                    connect.Open();
                    // Both deletes run in one serializable transaction, so they are committed
                    // together or not at all.
                    using (var trans = connect.BeginTransaction(IsolationLevel.Serializable))
                    {
                        try
                        {
                            using (var command = connect.CreateCommand())
                            {
                                //対象レコードを削除する
                                command.CommandText = "DELETE FROM jobdata WHERE direction = 1";

                                ret = command.ExecuteNonQuery();
                                // Any result of the first delete below 1 is returned without
                                // committing, and the finally block rolls back. For example, 0
                                // rows gives a log line and a return of 0. With 5 rows, the count
                                // is logged, the counter is reset, and 5 is returned after the
                                // commit.
                                if (1 > ret)
                                {
                                    if(ret == 0)
                                    {
                                        log.Write("jobdataの削除は0件でした。");
                                    }
                                    else
                                    {
                                        log.Write(string.Format("jobdataの削除処理でエラー(ret = {0})が発生しました。", ret));
                                    }

                                    return ret;
                                }
                                else
                                {
                                    log.Write(string.Format("jobdataの削除は{0}件でした。", ret));
                                    // Removing the jobdata row from sqlite_sequence makes the next
                                    // AUTOINCREMENT id start again from 1.
                                    command.CommandText = "DELETE FROM sqlite_sequence WHERE name = 'jobdata'";
                                    
                                    ret2 = command.ExecuteNonQuery();
                                    // A negative result is returned uncommitted; otherwise ret,
                                    // the jobdata count, stays the return value.
                                    if (0 > ret2)
                                    {
                                        log.Write(string.Format("jobdataの連番リセット処理でエラー(ret = {0})が発生しました。", ret2));

                                        return ret2;
                                    }
                                    else
                                    {
                                        log.Write("jobdataの連番をリセットしました。");
                                    }
                                }
                            }

                            trans.Commit();
                        }
                        catch (Exception e)
                        {
                            log.Write("jobdataのトランケート処理で例外が発生しました。", e);
                            // ロールバックされるので、削除件数ではなくエラーを返す
                            ret = -1;
                        }
                        finally
                        {
                            try
                            {
                                // Runs on every path and undoes work that was not committed. Any
                                // exception it throws is ignored, so it cannot replace the return
                                // value.
                                trans.Rollback();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            return ret;
        }
        
        /// <summary>
        /// アカウント用SQLiteの接続文字列を取得する
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <returns>アカウント用SQLiteの接続文字列</returns>
        private static string GetAccountConnectionString(string guid)
        {
            // Uses the same layout as the account database with "_object.db" as the suffix. A GUID
            // value g gives the data source
            // "<CommonApplicationData>\<CompanyName>\<ProductName>\g_object.db".
            string connectionString = @"data source=""{0}\{1}{2}"";default timeout=300;enlist=false;default isolationlevel=ReadCommitted;pooling=true;page size=2048;cache size=5000;";

            connectionString = string.Format(connectionString,
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Application.CompanyName,
                Application.ProductName),
                guid,
                "_object.db");


            return connectionString;
        }

        /// <summary>
        /// アカウントに対応するオブジェクトのSQLiteへの接続文字列を確認を取得する
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <returns>接続可能/否</returns>
        private static bool CheckDBFile(string guid)
        {
            // Tests the same path as the connection string, so UpdateObjects only opens an
            // existing file; SQLite would otherwise create an empty one on open.
            if (File.Exists(
                string.Format(@"{0}\{1}{2}",
                System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Application.CompanyName,
                    Application.ProductName),
                guid,
                "_object.db")))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

}
