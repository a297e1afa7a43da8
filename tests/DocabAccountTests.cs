/*
 * Checks DocabAccount.GetAccounts against accounts registered through TestAccounts. A new account
 * is listed with its user ID and a cabinet path that ends in a separator. Slots marked Delete,
 * slots with another SID and slots whose account DB file was deleted are left out. Disposing
 * TestAccounts removes everything the test registered.
 */
using System;
using System.IO;
using System.Linq;
using DocabDbControl.Model;
using Xunit;

namespace DocabDbControl.Tests
{
    public class DocabAccountTests
    {
        [Fact]
        public void GetAccountsListsTheAccountOfTheLogonUser()
        {
            using (var accounts = new TestAccounts())
            {
                Guid guid = accounts.Add("alice");

                // Single on the GUID, because the machine may already hold other accounts.
                DocabAccount account = DocabAccount.GetAccounts().Single(a => a.Guid == guid);

                Assert.Equal("alice", account.UserId);
                // Registration stores the cabinet folder with one trailing separator.
                Assert.Equal(Path.Combine(accounts.Root, "alice") + Path.DirectorySeparatorChar, account.DocabDirectory);
            }
        }

        [Fact]
        public void GetAccountsLeavesOutDeletedForeignAndMissingAccounts()
        {
            using (var accounts = new TestAccounts())
            {
                Guid deleted = accounts.Add("deleted");
                // SetLastSlotValue writes to the slot numbered by the current AccountNumber, which
                // is the account just added.
                accounts.SetLastSlotValue("Delete", "True");
                Guid foreign = accounts.Add("foreign");
                accounts.SetLastSlotValue("SID", "S-1-5-21-other");
                Guid missing = accounts.Add("missing");
                File.Delete(Path.Combine(TestAccounts.DataDir, missing + "_account.db"));
                Guid kept = accounts.Add("kept");

                Guid[] listed = DocabAccount.GetAccounts().Select(a => a.Guid).ToArray();

                Assert.Contains(kept, listed);
                Assert.DoesNotContain(deleted, listed);
                Assert.DoesNotContain(foreign, listed);
                Assert.DoesNotContain(missing, listed);
            }
        }
    }
}
