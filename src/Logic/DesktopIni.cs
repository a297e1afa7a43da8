/*
 * Reads and writes the desktop.ini files that tie a cabinet folder to its account. Instances come
 * only from Load, which parses the Account and Cabinet keys of the [DocabShellExt] section in the
 * folder's own desktop.ini. CreateDesktopIni writes those keys back through WriteDesktopIniFiles,
 * which produces two files: one in the cabinet folder that sets the folder icon and the
 * [DocabShellExt] keys, and one in a braced GUID subfolder that sets that subfolder's display
 * name. The Account value written there is the same braced GUID that Load later turns back into
 * AccountGuid.
 */
using DocabDbControl.Common;
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;

namespace DocabDbControl.Logic
{
    /// <summary>
    /// キャビネットのdesktop.iniに対する操作を提供する
    /// </summary>
    public class DesktopIni
    {
        /// <summary>
        /// 競合ディレクトリ名
        /// </summary>
        private string conflictDirectoryName;

        /// <summary>
        /// 競合ディレクトリ名
        /// </summary>
        public string ConflictDirectoryName 
        {
            // Read by DocabDirectory when it decides which subfolder of the escape folder to keep;
            // Load does not assign it.
            get { return this.conflictDirectoryName; }
            set { this.conflictDirectoryName = value; }
        }

        /// <summary>
        /// アカウントID
        /// </summary>
        private Guid accountGuid;

        /// <summary>
        /// アカウントID
        /// </summary>
        public Guid AccountGuid
        {
            get { return this.accountGuid; }
            set { this.accountGuid = value; }
        }

        /// <summary>
        /// どこでもキャビネット管理フォルダパス
        /// </summary>
        private string managePath;

        /// <summary>
        /// どこでもキャビネット管理フォルダパス
        /// </summary>
        public string ManagePath
        {
            get { return this.managePath; }
            set { this.managePath = value; }
        }

        /// <summary>
        /// キャビネットのパス
        /// </summary>
        private string cabinetPath;

        /// <summary>
        /// キャビネットのパス
        /// </summary>
        public string CabinetPath
        {
            get { return this.cabinetPath; }
            set { this.cabinetPath = value; }
        }


        /// <summary>
        /// プライベートコンストラクタ
        /// クラスメソッドでの生成以外は不許可
        /// </summary>
        private DesktopIni()
        {
        }

        /// <summary>
        /// desktop.iniを読み込んで呼び出し元にインスタンスを返す
        /// </summary>
        /// <param name="cabinetPath">キャビネットパス</param>
        /// <returns>desktop.iniの情報を格納したインスタンス</returns>
        public static DesktopIni Load(string cabinetPath)
        {
            // The file read is <cabinetPath>\desktop.ini, so for "C:\Cab\" it is
            // "C:\Cab\desktop.ini".
            string fullPath = Path.Combine(cabinetPath, "desktop.ini");

            DesktopIni d = new DesktopIni();
            StringBuilder sbPropValue = new StringBuilder(1024);

            // The default value is empty and the buffer holds 1024 characters, so a missing key or
            // a missing file leaves the builder empty.
            WinApi.GetPrivateProfileString("DocabShellExt", "Account"
                , "", sbPropValue, (uint)sbPropValue.Capacity, fullPath);
            string accountText = sbPropValue.ToString();
            // Collapses doubled braces, so a value such as "{{guid}}" becomes "{guid}". That is
            // the braced form WriteDesktopIniFiles writes and the Guid constructor accepts. An
            // empty value makes the constructor throw a FormatException, so Load fails for a
            // folder without an Account key.
            accountText = accountText.Replace("{{", "{").Replace("}}", "}");
            d.AccountGuid = new Guid(accountText);

            sbPropValue.Clear();
            WinApi.GetPrivateProfileString("DocabShellExt", "Cabinet"
                , "", sbPropValue, (uint)sbPropValue.Capacity, fullPath);
            // Cabinet holds the folder path that WriteDesktopIniFiles wrote, which need not equal
            // the path passed to Load.
            d.CabinetPath = sbPropValue.ToString();

            return d;
        }

        /// <summary>
        /// デスクトップ２のdesktop.iniファイルを生成する
        /// </summary>
        /// <param name="cabinetPath">キャビネットパス</param>
        public void CreateDesktopIni(string cabinetPath)
        {
            // Guid.ToString() gives the unbraced "D" form; WriteDesktopIniFiles adds the braces
            // that name the account subfolder.
            WriteDesktopIniFiles(this.accountGuid.ToString(), cabinetPath);
        }

        /// <summary>
        /// フォルダ直下とアカウントフォルダにdesktop.iniを書き込む
        /// </summary>
        /// <param name="guid">GUID</param>
        /// <param name="folder">書き込むフォルダ</param>
        private static void WriteDesktopIniFiles(string guid, string folder)
        {
            // デスクトップ２のdesktop.iniを生成する
            string accountfolder = "{" + guid + "}";
            // Creates the account subfolder, or does nothing if it already exists. The read-only
            // attribute set next is what lets Windows Explorer apply the subfolder's own
            // desktop.ini.
            Directory.CreateDirectory(Path.Combine(folder, accountfolder));

            DirectoryInfo di = new DirectoryInfo(Path.Combine(folder, accountfolder));
            di.Attributes |= FileAttributes.ReadOnly;

            // 現在のインストールパスを取得
            string installPath;
            // The install path comes from the InstallInfo/InstallPath element of the config file
            // under CommonApplicationData\<CompanyName>\<ProductName>; only the icon path below
            // uses it.
            string installXmlPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                , Application.CompanyName, Application.ProductName, Const.CONFIGFILE);
            if(File.Exists(installXmlPath))
            {
                XDocument xml = XDocument.Load(installXmlPath);

                XElement element = xml.XPathSelectElement("InstallInfo/InstallPath");
                installPath = element.FirstNode.ToString();
            }
            else
            {
                // Without the config file, a fixed default install path is chosen by whether the
                // OS is 64-bit.
                if (Environment.Is64BitOperatingSystem)
                {
                    installPath = @"C:\Program Files (x86)\OTSUKA CORPORATION\DocodemoCabinetClient";
                }
                else
                {
                    installPath = @"C:\Program Files\IXLARIO CORPORATION\DocodemoCabinetClient";
                }
            }

            // 隠しファイルにするため、属性変更を行う
            using (FileStream fs = File.Create(Path.Combine(folder, accountfolder, "desktop.ini")))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.GetEncoding("shift_jis")))
            {
                // LocalizedResourceName makes Explorer show the EscapeFolderName resource as the
                // subfolder's name. The text is written in Shift_JIS.
                string buf = "\r\n[.ShellClassInfo]\r\nLocalizedResourceName=" + Properties.Resources.EscapeFolderName + "\r\n";
                sw.WriteLine(buf);
            }

            FileAttributes fileAttr = File.GetAttributes(Path.Combine(folder, accountfolder, "desktop.ini"));
            // Hidden and System keep the file out of normal listings. DocabDirectory clears
            // ReadOnly again before it deletes such files.
            File.SetAttributes(Path.Combine(folder, accountfolder, "desktop.ini"), fileAttr | FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReadOnly);


            // デスクトップ１のdesktop.iniを生成する
            using (FileStream fs = File.Create(Path.Combine(folder, "desktop.ini")))
            using (StreamWriter sw = new StreamWriter(fs, Encoding.GetEncoding("shift_jis")))
            {
                string pathToIcon = Path.Combine(installPath, "Icon\\DocodemoCabinet.ico");
                // Format slots are {0} the icon file, {1} the cabinet folder written as Cabinet,
                // and {2} the braced GUID written as Account. These two keys are what Load reads
                // back.
                string buf = "[.ShellClassInfo] \r\nIconResource={0},0\r\n[DocabShellExt]\r\nCabinet = {1}\r\nAccount = {2}\r\n";
                sw.WriteLine(string.Format(buf, pathToIcon, folder, accountfolder));
            }

            // リードオンリー、隠しファイル、システムファイルにする
            fileAttr = File.GetAttributes(Path.Combine(folder, "desktop.ini"));
            File.SetAttributes(Path.Combine(folder, "desktop.ini"), fileAttr | FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);

            // キャビネットフォルダはリードオンリーにする
            fileAttr = File.GetAttributes(folder);
            // Explorer honours a folder's desktop.ini only when the folder is read-only or system,
            // so this attribute is required for the icon to show.
            File.SetAttributes(folder, fileAttr | FileAttributes.ReadOnly);
        }
    }
}
