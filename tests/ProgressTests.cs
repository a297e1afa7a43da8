/*
 * Runs UpdateDatabase and UpdateObjects against accounts registered through TestAccounts. A full
 * run fails only at its final start step, after moving the cabinet to the folder name plus "_",
 * recreating it and resetting the object DB. An existing escaped folder stops the run at step 1
 * with a warning in the event log, and nothing is changed. When jobdata lacks AUTOINCREMENT,
 * UpdateObjects returns a negative value and keeps its rows. ReadJobs lists the jobdata rows as
 * "direction path" in id order.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DocabDbControl.Common;
using DocabDbControl.Forms;
using DocabDbControl.Logic;
using DocabDbControl.Model;
using Xunit;

namespace DocabDbControl.Tests
{
    public class ProgressTests
    {
        [Fact]
        public void UpdateDatabaseEscapesTheCabinetAndResetsTheObjectDb()
        {
            using (var accounts = new TestAccounts())
            {
                Guid guid = accounts.Add("alice");
                DocabAccount account = DocabAccount.GetAccounts().Single(a => a.Guid == guid);
                string cabinet = Path.Combine(accounts.Root, "alice");
                // The escaped folder is the cabinet path with "_" appended.
                string escaped = cabinet + "_";
                Directory.CreateDirectory(Path.Combine(cabinet, "sub"));
                File.WriteAllText(Path.Combine(cabinet, "sub", "data.txt"), "data");
                // A running client gives the stop step something to end, and the test later checks
                // that it exited.
                Process client = Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DocodemoCabinet.exe"));

                // The test host is not DocabDbControl.exe, so Start, the last step, cannot find the client here.
                Assert.ThrowsAny<Exception>(() => new Progress().UpdateDatabase(account));
                // ReadLog closes and deletes the log file so that it does not carry into the next
                // test.
                string[] log = TestAccounts.ReadLog();

                Assert.True(client.HasExited);
                Assert.True(File.Exists(Path.Combine(escaped, "sub", "data.txt")));
                Assert.False(File.Exists(Path.Combine(escaped, "desktop.ini")));
                Assert.True(File.Exists(Path.Combine(cabinet, "desktop.ini")));
                Assert.True(Directory.Exists(Path.Combine(cabinet, "{" + guid + "}")));
                // Only the template's direction 0 row remains. The account's four rows and the
                // template's direction 1 row are gone.
                Assert.Equal(new[] { "0 template-upload" }, ReadJobs(Path.Combine(TestAccounts.DataDir, guid + "_object.db")));
                // "data" is 4 bytes, listed under the escaped path.
                Assert.Contains(log, l => l.StartsWith(Path.Combine(escaped, "sub", "data.txt") + ",4,"));
                Assert.Contains(log, l => l.Contains("どこでもキャビネットフォルダー再作成[終了]\tOK"));
            }
        }

        [Fact]
        public void UpdateDatabaseStopsAtAnExistingEscapedFolder()
        {
            using (var accounts = new TestAccounts())
            {
                Guid guid = accounts.Add("alice");
                DocabAccount account = DocabAccount.GetAccounts().Single(a => a.Guid == guid);
                string cabinet = Path.Combine(accounts.Root, "alice");
                Directory.CreateDirectory(cabinet + "_");
                string eventLog = Path.Combine(accounts.Root, "eventlog");
                // With "local:" plus a folder, Mono writes event log entries as files under that
                // folder, so the test can search them. The variable is cleared in finally.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
                try
                {
                    var ex = Assert.Throws<EscapedDirectoryException>(() => new Progress().UpdateDatabase(account));
                    TestAccounts.ReadLog();

                    Assert.Contains(cabinet + "_", ex.Message);
                    Assert.True(File.Exists(Path.Combine(cabinet, "desktop.ini")));
                    // All four original rows remain, because the failure at step 1 stops the run
                    // before the object DB steps.
                    Assert.Equal(new[] { "0 upload", "1 download", "0 upload2", "1 download2" }, ReadJobs(Path.Combine(TestAccounts.DataDir, guid + "_object.db")));
                    string entry = Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText).Single(t => t.Contains(ex.Message));
                    // Warning comes from RunStep's branch for EscapedDirectoryException.
                    Assert.Contains("EntryType: " + (int)EventLogEntryType.Warning, entry);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
                }
            }
        }

        [Fact]
        public void UpdateObjectsReturnsAnErrorWhenTheSequenceResetFails()
        {
            using (var accounts = new TestAccounts())
            {
                Guid guid = accounts.Add("alice");
                DocabAccount account = DocabAccount.GetAccounts().Single(a => a.Guid == guid);
                // Without AUTOINCREMENT the object DB has no sqlite_sequence table to reset.
                string objectDb = Path.Combine(TestAccounts.DataDir, guid + "_object.db");
                File.Delete(objectDb);
                using (var connect = new SQLiteConnection(string.Format("data source=\"{0}\"", objectDb)))
                using (var command = new SQLiteCommand("CREATE TABLE jobdata (id INTEGER PRIMARY KEY, direction INTEGER, path TEXT); INSERT INTO jobdata (direction, path) VALUES (1, 'download')", connect))
                {
                    connect.Open();
                    command.ExecuteNonQuery();
                }

                // The log instance is passed straight in, and ReadLog below closes it.
                long ret = DocabObject.UpdateObjects(Log.CreateInstance(), account);
                TestAccounts.ReadLog();

                Assert.True(ret < 0);
                // The single row survives because the failed reset rolls back the deletion.
                Assert.Equal(new[] { "1 download" }, ReadJobs(objectDb));
            }
        }

        private static List<string> ReadJobs(string path)
        {
            var jobs = new List<string>();
            using (var connect = new SQLiteConnection(string.Format("data source=\"{0}\"", path)))
            {
                connect.Open();
                using (var command = new SQLiteCommand("SELECT direction, path FROM jobdata ORDER BY id", connect))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // SQLite returns INTEGER columns as Int64, hence GetInt64 for direction.
                        jobs.Add(reader.GetInt64(0) + " " + reader.GetString(1));
                    }
                }
            }
            return jobs;
        }
    }
}
