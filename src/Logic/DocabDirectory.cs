/*
 * Manages a cabinet folder through an escape cycle. The constructor derives the escape path and
 * loads the folder's desktop.ini. EscapeDirectory then moves the whole folder to the escape path
 * and removes its top-level desktop.ini. RecreateDirectory builds an empty folder with fresh
 * desktop.ini files, and the two CleanupEscapedDirectory overloads prune what was moved.
 * CheckDirectory walks either folder, writing one check-log line and raising CheckProgressChanged
 * for every folder and for every file other than desktop.ini and dococabi.ini. GetObjectCount
 * counts the same items in the cabinet folder, so both totals agree while the folder is unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DocabDbControl.Common;
using DocabDbControl.Model;

namespace DocabDbControl.Logic
{
    /// <summary>
    /// どこでもキャビネットディレクトリに対する操作を提供する
    /// </summary>
    public class DocabDirectory
    {
        /// <summary>
        /// キャビネットのパス
        /// </summary>
        private string directory;

        /// <summary>
        /// 退避ディレクトリのパス
        /// </summary>
        private string escapedDirectory;

        /// <summary>
        /// desktop.ini
        /// </summary>
        private DesktopIni desktopIni;

        /// <summary>
        /// キャビネットのパス
        /// </summary>
        public string Directory
        {
            get { return this.directory; }
        }

        /// <summary>
        /// 退避ディレクトリのパス
        /// </summary>
        public string EscapedDirectory
        {
            get { return this.escapedDirectory; }
        }

        /// <summary>
        /// desktop.ini
        /// </summary>
        public DesktopIni DesktopIni
        {
            get { return this.desktopIni; }
        }

        /// <summary>
        /// 進捗更新イベント
        /// </summary>
        public event EventHandler CheckProgressChanged;

        /// <summary>
        /// Raised once per logged folder or file in CheckDirectory; the EventArgs carry no data.
        /// </summary>
        private void OnCheckProgressChanged(EventArgs e)
        {
            if (CheckProgressChanged != null)
                CheckProgressChanged(this, e);
        }
        /// <summary>
        /// コンストラクタ
        /// 退避ディレクトリのパスも作成する
        /// </summary>
        /// <param name="directory">どこでもキャビネットディレクトリのパス</param>
        public DocabDirectory(string directory)
        {
            this.directory = directory;
            // Must be computed from the original path before any move; for "C:\Cab\" it is
            // "C:\Cab_".
            this.escapedDirectory = CreateEscapedDirectoryPath(this.directory);

            // Reads desktop.ini while the folder is still in place. Load throws if the file has no
            // parseable Account value, so construction fails for such a folder.
            this.desktopIni = Logic.DesktopIni.Load(this.directory);
        }

        /// <summary>
        /// キャビネットディレクトリを退避する
        /// </summary>
        /// <exception cref="EscapedDirectoryException">退避ディレクトリに予め同名ディレクトリが存在していた場合</exception>
        public void EscapeDirectory()
        {
            // Directory.Move would fail on an existing target anyway; this check turns that case
            // into an EscapedDirectoryException that names the path.
            if (System.IO.Directory.Exists(this.escapedDirectory))
            {
                string message = "以下のフォルダーにどこでもキャビネットフォルダーを退避しようとしましたが、同名のフォルダーが存在したため退避できませんでした。処理を中止します。";
                message += string.Format("\r\n\r\n{0}", this.escapedDirectory);

                throw new EscapedDirectoryException(message);
            }

            int counter = 0;
            // With errorMax at 12, the move is tried up to 13 times. Failures 1 to 12 each wait 5
            // seconds, 60 seconds in all, and the 13th failure rethrows its exception.
            int errorMax = 12;

            // 退避失敗対策
            while (true)
            {
                // Directory.Move renames the folder, so its contents go with it without copying;
                // this requires the target to be on the same volume.
                try
                {
                    // リネームによるディレクトリ移動
                    System.IO.Directory.Move(this.directory, this.escapedDirectory);
                }
                catch(Exception e)
                {
                    counter++;
                    if(counter > errorMax)
                    {
                        throw e;
                    }

                    Thread.Sleep(5000);
                    continue;
                }
                break;
            }

            // 退避後のdesktop.ini削除
            // キャビネットディレクトリ直下はリードオンリー、隠しファイル、システムファイルの組みわせでアクセスして削除
            string desktopIniPath = Path.Combine(this.escapedDirectory, "desktop.ini");
            // Only the top-level desktop.ini is removed here. The one in the account subfolder
            // moves along and is left for the cleanup methods.
            if (File.Exists(desktopIniPath))
            {
                FileAttributes attributes = File.GetAttributes(desktopIniPath);
                // Attributes are cleared one at a time and re-read after each change, so every
                // SetAttributes starts from the file's current state. ReadOnly must be gone before
                // File.Delete, which refuses read-only files.
                if ((attributes & FileAttributes.System) == FileAttributes.System)
                {
                    File.SetAttributes(desktopIniPath, attributes & ~FileAttributes.System); //  システム属性のみ削除
                    attributes = File.GetAttributes(desktopIniPath);
                }
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(desktopIniPath, attributes & ~FileAttributes.ReadOnly); //  読み取り専用属性のみ削除
                    attributes = File.GetAttributes(desktopIniPath);
                }
                if ((attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                {
                    File.SetAttributes(desktopIniPath, attributes & ~FileAttributes.Hidden); //  隠し属性のみ削除
                    attributes = File.GetAttributes(desktopIniPath);
                }
                File.Delete(desktopIniPath);
            }
        }

        /// <summary>
        /// 退避ディレクトリを指定したファイルのみ残して整理する
        /// </summary>
        /// <param name="remainFiles">残したいファイル一覧</param>
        public void CleanupEscapedDirectory(List<DocabObject> remainFiles)
        {
            List<string> remainFullPaths = new List<string>();
            foreach (DocabObject remainFile in remainFiles)
            {
                // Keys are lowercased full paths, matching how DeleteDirectory lowercases what it
                // compares. For escape folder "C:\Cab_" and Path "Sub\a.txt", the key is
                // "c:\cab_\sub\a.txt". The folders above a kept file survive because
                // DeleteDirectory only removes folders left empty.
                string remainFullPath = Path.Combine(this.EscapedDirectory, remainFile.Path).ToLower();
                if (!remainFullPaths.Contains(remainFullPath))
                {
                    remainFullPaths.Add(remainFullPath);
                }
            }
            DeleteDirectory(this.EscapedDirectory, remainFullPaths);
        }

        /// <summary>
        /// 退避ディレクトリを完全にクリーンにする
        /// </summary>
        public void CleanupEscapedDirectory()
        {
            // Unlike the overload with a list, this removes only desktop.ini and dococabi.ini
            // files, at every depth. All other contents of the escape folder stay.
            DirectoryInfo di = new DirectoryInfo(this.escapedDirectory);
            FileInfo[] desktopIniFiles = di.GetFiles("desktop.ini", System.IO.SearchOption.AllDirectories);
            foreach (FileInfo desktopIni in desktopIniFiles)
            {
                //システム属性と読み取り専用属性を除去して削除
                desktopIni.Attributes &= ~FileAttributes.System;
                // System is always cleared first; ReadOnly is cleared only when set, since
                // FileInfo.Delete fails on a read-only file. Hidden is left as it is.
                if ((desktopIni.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    desktopIni.Attributes &= ~FileAttributes.ReadOnly;
                }
                desktopIni.Delete();
            }

            // どこでもG連携でどこでもG側が追加した独自ファイル
            FileInfo[] dococabiIniFiles = di.GetFiles("dococabi.ini", System.IO.SearchOption.AllDirectories);
            foreach (FileInfo dococabiIni in dococabiIniFiles)
            {
                //システム属性と読み取り専用属性を除去して削除
                dococabiIni.Attributes &= ~FileAttributes.System;
                if ((dococabiIni.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    dococabiIni.Attributes &= ~FileAttributes.ReadOnly;
                }
                dococabiIni.Delete();
            }
        }

        /// <summary>
        /// どこでもキャビネットフォルダをチェックする
        /// </summary>
        public void CheckDocabDirectory()
        {
            CheckDirectory(this.directory);
        }

        /// <summary>
        /// 退避フォルダをチェックする
        /// </summary>
        public void CheckEscapedDirectory()
        {
            CheckDirectory(this.escapedDirectory);
        }

        /// <summary>
        /// 指定したキャビネットをオブジェクトファイル確認ログに書き込む
        /// </summary>
        /// <param name="directoryPath">オブジェクトファイル確認ログに書き込むディレクトリのパス</param>
        private void CheckDirectory(string directoryPath)
        {
            // Subfolders are listed before this folder is logged, and each is fully walked before
            // this folder's files are logged. A folder's files therefore appear after all of its
            // descendants.
            var directory = new System.IO.DirectoryInfo(directoryPath);

            // サブディレクトリを走査
            var subdirectories = directory.GetDirectories();

            // フォルダのパスを取得
            string folderPath = directory.FullName;
            // Folder entries end with a backslash and have an empty size and hash, which tells
            // them apart from file entries. Dates use yyyyMMddHHmmss with the invariant culture.
            if (!folderPath.EndsWith(@"\"))
            {
                folderPath += @"\";
            }

            // フォルダをログに出力
            Log.CreateInstance().WriteCheckLog(folderPath, "", "", directory.LastWriteTime.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo));
            OnCheckProgressChanged(new System.EventArgs());

            // サブフォルダの中を再帰的に呼出し処理
            foreach (var f in subdirectories)
            {
                // フォルダの中を再帰的に呼出し処理
                CheckDirectory(f.FullName);
            }

            // ファイルのパスを取得
            var files = directory.GetFiles();
            foreach (var f in files)
            {
                // Names are compared lowercased, so "Desktop.INI" is skipped too. These files
                // produce neither a log line nor a progress event.
                if (f.Name.ToLower() == "desktop.ini" || f.Name.ToLower() == "dococabi.ini")
                {
                    // desktop.iniはスキップ
                    continue;
                }

                string path = f.FullName;

                // サイズ取得
                string length = f.Length.ToString();

                // ハッシュ取得
                string hash = Utils.CreateFileHash(path);

                // 更新日時
                string updateDate = f.LastWriteTime.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo);

                // Writes one log line and raises one progress event per file, with its path, byte
                // size, hash and last write time.
                Log.CreateInstance().WriteCheckLog(path, length, hash, updateDate);
                OnCheckProgressChanged(new System.EventArgs());
            }
        }

        /// <summary>
        /// どこでもキャビネットフォルダを作り直す
        /// </summary>
        public void RecreateDirectory()
        {
            // CreateDirectory also makes missing parents and does nothing if the folder exists.
            // The desktop.ini files then use the account GUID loaded in the constructor.
            System.IO.Directory.CreateDirectory(this.directory);
            this.desktopIni.CreateDesktopIni(this.directory);
        }

        /// <summary>
        /// どこでもキャビネットフォルダにあるファイルとフォルダの数を返す
        /// desktop.ini、dococabi.iniを対象から除く
        /// </summary>
        public int GetObjectCount()
        {
            var directory = new System.IO.DirectoryInfo(this.directory);

            // Worked count: a cabinet with 2 subfolders, 5 ordinary files, 3 desktop.ini files and
            // no dococabi.ini gives 1 + 8 + 2 - 0 - 3 = 8. That is the root, 2 folders and 5
            // files, the same items CheckDirectory reports.
            int num = 1; //どこでもキャビネット配下ディレクトリも含む
            num += directory.GetFiles("*", SearchOption.AllDirectories).Length;
            num += directory.GetDirectories("*", SearchOption.AllDirectories).Length;
            num -= directory.GetFiles("dococabi.ini", SearchOption.AllDirectories).Length;
            num -= directory.GetFiles("desktop.ini", SearchOption.AllDirectories).Length;
            return num;
        }

        /// <summary>
        /// 退避ディレクトリのパスを生成する
        /// </summary>
        /// <param name="directory">どこでもキャビネットフォルダのパス</param>
        /// <returns>退避ディレクトリのパス</returns>
        private string CreateEscapedDirectoryPath(string directory)
        {
            // Drops the last character and appends "_". With a trailing separator, "C:\Cab\"
            // becomes the sibling "C:\Cab_"; without one, "C:\Cab" becomes "C:\Ca_".
            return directory.Substring(0, directory.Length - 1) + "_";
        }

        /// <summary>
        /// 指定したパスは施錠されたフォルダ内のパスかを返す
        /// </summary>
        /// <param name="path">パス</param>
        /// <returns>施錠・非施錠かを返す</returns>
        private bool IsConflictDirectory(string path)
        {
            // ConflictDirectoryName must be non-null, since Path.Combine throws on null. Both
            // sides are lowercased, so the test ignores case. For example, with escape folder
            // "c:\cab_" and name "lock", "c:\cab_\lock\a.txt" is protected but "c:\cab_\locked" is
            // not.
            string conflictDirectory = Path.Combine(this.escapedDirectory, this.desktopIni.ConflictDirectoryName).ToLower();
            string targetLower = path.ToLower();

            // A desktop.ini or dococabi.ini that exists on disk is never treated as protected, so
            // DeleteDirectory may remove it even inside the conflict folder.
            if (Path.GetFileName(targetLower) == "desktop.ini" || Path.GetFileName(targetLower) == "dococabi.ini")
            {
                //  desktopのスタートアップで作った場合に、desktop.iniが属するワークディレクトリ名が誤って判断されてしまい、
                //  フォルダーロックされたディレクトリ内に生成されたdesktop.iniであるにもかかわらず、退避時にそのファイルだけが残留する
                //  しかし、対象ファイルが退避フォルダーに存在しないので、誤って判断されないようにする
                if (File.Exists(targetLower))
                {
                    return false;
                }
            }

            // The conflict folder itself, or a path below it; a sibling that merely starts with its
            // name is not inside it.
            if(targetLower == conflictDirectory || targetLower.StartsWith(conflictDirectory + Path.DirectorySeparatorChar))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 指定したディレクトリからファイルとディレクトリを削除する。
        /// 竸合している場合はファイルとディレクトリを除く
        /// </summary>
        /// <param name="directoryPath">キャビネットフォルダのパス</param>
        /// <param name="remains">残すホワイトリスト</param>
        private void DeleteDirectory(string directoryPath, List<string> remains)
        {
            // Works bottom-up: first subfolders, then this folder's files, then a sweep of ini
            // files. The caller then decides whether this folder is now empty.
            var directory = new DirectoryInfo(directoryPath);

            // サブディレクトリを削除
            var subdirectories = directory.GetDirectories();

            foreach (var d in subdirectories)
            {
                // A protected or whitelisted folder is skipped whole. Its contents are left in
                // place, except for the ini sweep at the end.
                if(this.IsConflictDirectory(d.FullName))
                {
                    continue;
                }
                if(remains.Contains(d.FullName.ToLower()))
                {
                    continue;
                }

                DeleteDirectory(d.FullName, remains);

                //削除対象になっている（止まっている）フォルダにファイル／フォルダー作成する人がいるので、削除前に最新の情報に更新する
                d.Refresh();

                // Refresh re-reads the folder after the recursive call. The folder is deleted only
                // if it is still empty, so kept files, protected folders or anything created
                // meanwhile keep it in place.
                if (d.GetDirectories().Length == 0 && d.GetFiles().Length == 0)
                {
                    // Read-only is cleared first because deleting a read-only folder fails.
                    if ((d.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        d.Attributes &= ~FileAttributes.ReadOnly;
                    }
                    d.Delete();

                    // Deleted folders are logged with a trailing backslash, the same form
                    // CheckDirectory uses.
                    string folderPath = d.FullName;
                    if (!folderPath.EndsWith(@"\"))
                    {
                        folderPath += @"\";                        
                    }
                    Log.CreateInstance().Write(folderPath);
                }
            }

            // ファイルを削除（desktop.ini及びdococabi.iniはログに出力しない）
            var files = directory.GetFiles();

            foreach (var f in files)
            {
                if (this.IsConflictDirectory(f.FullName))
                {
                    continue;
                }
                // The whitelist holds lowercased full paths from CleanupEscapedDirectory, so this
                // match ignores case.
                if(remains.Contains(f.FullName.ToLower()))
                {
                    continue;
                }

                if ((f.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    f.Attributes &= ~FileAttributes.ReadOnly;
                }
                f.Delete();
                // Ini files are deleted like any other file but are kept out of the deletion log.
                if (f.Name.ToLower() != "desktop.ini" && f.Name.ToLower() != "dococabi.ini")
                {
                    Log.CreateInstance().Write(f.FullName);
                }
            }

            // desktop.iniをリードオンリー属性のみ削除して削除
            FileInfo[] desktopIniFiles = directory.GetFiles("desktop.ini", System.IO.SearchOption.AllDirectories);
            // This sweep covers every depth and ignores both the whitelist and the conflict check,
            // so ini files inside skipped folders go too. Each recursive call sweeps its own
            // subtree before returning, so a folder holding only ini files is already empty when
            // its caller checks it.
            foreach (FileInfo desktopIni in desktopIniFiles)
            {
                // 読み取り専用属性を除去して削除
                if ((desktopIni.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    desktopIni.Attributes &= ~FileAttributes.ReadOnly;
                }
                desktopIni.Delete();
            }

            // どこでもG連携でどこでもG側が追加した独自ファイル
            FileInfo[] dococabiIniFiles = directory.GetFiles("dococabi.ini", System.IO.SearchOption.AllDirectories);
            // Same sweep for dococabi.ini; only ReadOnly is cleared, and System and Hidden stay.
            foreach (FileInfo dococabiIni in dococabiIniFiles)
            {
                // 読み取り専用属性を除去して削除
                if ((dococabiIni.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    dococabiIni.Attributes &= ~FileAttributes.ReadOnly;
                }
                dococabiIni.Delete();
            }
        }
    }
}
