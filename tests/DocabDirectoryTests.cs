/*
 * Tests DocabDirectory against a cabinet folder registered through TestAccounts.
 * CheckDocabDirectory must write one log line per folder and file, excluding .ini files, and must
 * raise CheckProgressChanged once per line. Construction must fail with FormatException when
 * desktop.ini has no account entry. Md5 produces lowercase hex of the UTF-8 bytes, which is how
 * the hash column is compared.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DocabDbControl.Logic;
using Xunit;

namespace DocabDbControl.Tests
{
    public class DocabDirectoryTests
    {
        [Fact]
        public void CheckDocabDirectoryListsFoldersAndFilesWithoutIniFiles()
        {
            using (var accounts = new TestAccounts())
            {
                accounts.Add("alice");
                string cabinet = Path.Combine(accounts.Root, "alice");
                Directory.CreateDirectory(Path.Combine(cabinet, "sub"));
                File.WriteAllText(Path.Combine(cabinet, "top.txt"), "top");
                File.WriteAllText(Path.Combine(cabinet, "sub", "data.txt"), "data in sub");
                // Registration also wrote desktop.ini here, so the listing must skip two .ini
                // files.
                File.WriteAllText(Path.Combine(cabinet, "sub", "dococabi.ini"), "[x]");

                var docabDir = new DocabDirectory(cabinet + Path.DirectorySeparatorChar);
                int progress = 0;
                docabDir.CheckProgressChanged += (sender, e) => progress++;
                docabDir.CheckDocabDirectory();
                string[] lines = TestAccounts.ReadLog();

                // The line count must match GetObjectCount and the number of progress events.
                Assert.Equal(docabDir.GetObjectCount(), lines.Length);
                Assert.Equal(lines.Length, progress);
                // A folder line is its path followed by "\" and empty size and hash fields. The
                // cabinet root comes first and sub second.
                Assert.StartsWith(cabinet + Path.DirectorySeparatorChar + "\\,,,", lines[0]);
                Assert.StartsWith(Path.Combine(cabinet, "sub") + "\\,,,", lines[1]);
                // "top" is 3 bytes and "data in sub" is 11, which gives the size fields 3 and 11.
                Assert.Contains(lines, l => l.StartsWith(string.Format("{0},3,{1},", Path.Combine(cabinet, "top.txt"), Md5("top"))));
                Assert.Contains(lines, l => l.StartsWith(string.Format("{0},11,{1},", Path.Combine(cabinet, "sub", "data.txt"), Md5("data in sub"))));
                Assert.DoesNotContain(lines, l => l.Contains(".ini"));
            }
        }

        [Fact]
        public void DocabDirectoryWithoutValidAccountFailsToLoad()
        {
            using (var accounts = new TestAccounts())
            {
                string cabinet = Path.Combine(accounts.Root, "cabinet");
                Directory.CreateDirectory(cabinet);
                // desktop.ini names the cabinet but gives no Account line.
                File.WriteAllText(Path.Combine(cabinet, "desktop.ini"), "[DocabShellExt]\r\nCabinet = " + cabinet + "\r\n");

                Assert.Throws<FormatException>(() => new DocabDirectory(cabinet + Path.DirectorySeparatorChar));
            }
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }
    }
}
