/*
 * Drives the export window through its controls against a directory server, checking the trial
 * state, the menus, the exported files and the status text. Each test starts from a deleted
 * product registry key and a new temporary folder, and Dispose removes both again, so trial state
 * and files do not carry over between tests. TestForm exposes the protected form members the tests
 * need. Export sets the manager, the checked types and the folder, clicks Export and returns the
 * status text.
 */
using System;
using System.DirectoryServices;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ADLibrary;
using Microsoft.Win32;
using Xunit;

namespace BulkADExportTool.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so they never touch the shared
    /// registry key and server at once.
    /// </summary>
    [Collection("Directory server")]
    public class ADExportToolFormTests : IDisposable
    {
        private const string ProductKey = @"Software\af9b9259-8c6e-4387-b989-f35514ffc49e";

        private class TestForm : ADExportToolForm
        {
            public TestForm()
            {
                // Clearing the domain dialog makes ConnectToDomain return at once instead of
                // showing a modal dialog that would block the test.
                m_domainInfoForm = null;
            }

            public ADManager Manager
            {
                set { m_ADManager = value; }
            }

            public bool InTrial
            {
                // A fresh trial is expected to keep 10 rows unchanged, and the user export test
                // relies on the same number.
                get { return m_limitedFunctionality && m_rowsFromAD_RegLimit == 10; }
            }

            public string Status
            {
                get { return ((StatusStrip)Controls.Find("statusStrip", true).Single()).Items["statusLabel"].Text; }
            }

            public T Find<T>(string name) where T : Control
            {
                return (T)Controls.Find(name, true).Single();
            }
        }

        private readonly string m_folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ADExportToolFormTests()
        {
            // With false, the deletion does not throw when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(ProductKey, false);
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(ProductKey, false);
            Directory.Delete(m_folder, true);
        }

        private string Export(ADManager manager, params string[] typeNames)
        {
            TestForm form = new TestForm();
            form.Manager = manager;
            foreach (string typeName in new[] { "users", "contacts", "groups", "computers" })
            {
                form.Find<CheckBox>(typeName + "CheckBox").Checked = typeNames.Contains(typeName);
            }
            form.Find<TextBox>("folderTextBox").Text = m_folder;
            // The form is shown before the click, because PerformClick does nothing on a button
            // that cannot be selected, such as one on a hidden form.
            form.Show();
            form.Find<Button>("exportButton").PerformClick();
            string status = form.Status;
            form.Close();
            return status;
        }

        [Fact]
        public void StartsInTrialWithItsMenuAndControls()
        {
            using (TestForm form = new TestForm())
            {
                Assert.True(form.InTrial);
                Assert.Equal(new[] { "&File", "&Help" }, form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().Select(item => item.Text));
                Assert.Equal(new[] { "&Connect to domain...", "E&xit", "&Help", "Send &feedback...", "&Register..." },
                    form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(menu => menu.DropDownItems.Cast<ToolStripItem>()).Select(item => item.Text));
                Assert.Equal("Users", form.Find<CheckBox>("usersCheckBox").Text);
                Assert.NotNull(form.Find<Button>("browseButton"));
                Assert.NotNull(form.Find<LinkLabel>("feedbackLinkLabel"));
                Assert.StartsWith("Trial version", form.Status);
            }
        }

        [Fact]
        public void ExportsTheCheckedTypesWithTrialFromTheEleventhUser()
        {
            string status = Export(ADManagerTests.Connect(), "users", "groups");

            Assert.Equal(new[] { "Groups.csv", "Users.csv" }, Directory.GetFiles(m_folder).Select(Path.GetFileName).OrderBy(name => name));
            string[] users = ADManagerTests.ReadRecords(Path.Combine(m_folder, "Users.csv"));
            int nameColumn = Array.IndexOf(users[0].Split(';'), "name");
            // Data rows 1 to 10 after the header keep their names, and every later row reads
            // Trial, which matches the limit of 10.
            Assert.All(users.Skip(1).Take(10), line => Assert.NotEqual("Trial", line.Split(';')[nameColumn]));
            Assert.All(users.Skip(11), line => Assert.Equal("Trial", line.Split(';')[nameColumn]));
            // The saved count is the number of records minus the header row.
            Assert.Contains("Users: " + (users.Length - 1) + " saved.", status);
            Assert.Contains("Groups: ", status);
        }

        [Fact]
        public void ExportWithoutObjectsReportsTheErrorAndGoesOn()
        {
            ADManager manager = ADManagerTests.Connect();
            // Pointing the manager at the Users container makes the contacts export report that
            // nothing is found, while the groups export after it still writes its file.
            manager.DirectoryObject = new DirectoryEntry("LDAP://localhost/CN=Users,DC=example,DC=lan",
                DirectoryServerFixture.User, DirectoryServerFixture.Password);
            string status = Export(manager, "contacts", "groups");

            Assert.Contains("Contacts: Sorry, but there is nothing to save.", status);
            Assert.Contains("Groups: ", status);
            Assert.True(File.Exists(Path.Combine(m_folder, "Groups.csv")));
        }

        [Fact]
        public void ExpiredTrialRefusesTheExport()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProductKey))
            {
                // A trial start 31 days back is past the 30-day trial, so the export stops before
                // a manager is needed, and null can be passed for it.
                key.SetValue("TrialStart", DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            string status = Export(null, "users");

            Assert.Empty(Directory.GetFiles(m_folder));
            Assert.Contains("expired", status);
        }
    }
}
