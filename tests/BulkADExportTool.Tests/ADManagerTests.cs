/*
 * Tests ADManager against a live directory server that the shared "Directory server" collection
 * fixture starts: connecting, searching each object type, saving results as delimited text, and
 * adding and renaming contacts. The helpers connect with the fixture's constants, reduce a search
 * to its cn values, and save a collection to a temp file before splitting it back into records.
 * The server is shared by every test here, so contacts added by one test show up in later searches
 * of the others. For that reason some asserts filter names before comparing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text;
using ADLibrary;
using SystemLibrary;
using Xunit;

namespace BulkADExportTool.Tests
{
    /// <summary>
    /// The collection attribute makes xUnit build one DirectoryServerFixture for all tests in the
    /// collection, and the server is started before any of them runs. The fixture is not injected;
    /// tests read its constants statically.
    /// </summary>
    [Collection("Directory server")]
    public class ADManagerTests
    {
        /// <summary>
        /// Records each index passed to onADItemSaved in call order, or throws the preset Failure
        /// instead, which lets a test break off a save at its first item.
        /// </summary>
        private class CountingHandler : IEventsHandler
        {
            public List<int> Saved = new List<int>();
            public Exception Failure;

            public void onADItemSaved(int index)
            {
                // With Failure set nothing is recorded, and the exception leaves through whatever
                // called onADItemSaved.
                if (Failure != null)
                {
                    throw Failure;
                }
                Saved.Add(index);
            }
        }

        internal static ADManager Connect()
        {
            return new ADManager(DirectoryServerFixture.Server, DirectoryServerFixture.Domain,
                DirectoryServerFixture.User, DirectoryServerFixture.Password);
        }

        private static List<string> Names(ADObjectCollection collection)
        {
            // Takes the first cn value of each search result, in result order; a result without a
            // cn value makes the indexer throw.
            return collection.searchResult.Cast<SearchResult>().Select(result => result.Properties["cn"][0].ToString()).ToList();
        }

        /// <summary>
        /// The records of a saved file: a line break inside quotes stays in its record.
        /// </summary>
        internal static string[] ReadRecords(string path)
        {
            List<string> records = new List<string>();
            StringBuilder record = new StringBuilder();
            bool quoted = false;
            foreach (char ch in File.ReadAllText(path, Encoding.GetEncoding("windows-1251")))
            {
                // XOR flips the state at every quote, so a doubled quote inside a quoted value
                // flips it twice and leaves it unchanged. Example: "a\nb";c\n gives one record,
                // "a\nb";c, because the first line break falls inside quotes.
                quoted ^= ch == '"';
                // A \r before the line break stays at the end of the record. Characters after the
                // last unquoted line break are never added as a record.
                if (ch == '\n' && !quoted)
                {
                    records.Add(record.ToString());
                    record.Clear();
                }
                else
                {
                    record.Append(ch);
                }
            }
            return records.ToArray();
        }

        private static string[] Save(ADManager manager, ADObjectCollection collection, IEventsHandler handler, string separator = ";")
        {
            // The finally deletes the temp file even when the success assert throws.
            string path = Path.GetTempFileName();
            try
            {
                Assert.True(manager.SaveADObjects(collection, path, separator, handler));
                return ReadRecords(path);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ConnectsWithTheRightPasswordOnly()
        {
            Assert.True(Connect().IsValid());
            Assert.False(new ADManager(DirectoryServerFixture.Server, DirectoryServerFixture.Domain,
                DirectoryServerFixture.User, "wrong password").IsValid());
        }

        [Fact]
        public void FindsTheSeededObjectsOfEachType()
        {
            ADManager manager = Connect();
            List<string> users = Names(manager.GetADObjects(ADObjectsType.AD_USERS, "", ""));
            Assert.Contains("User01", users);
            Assert.Contains("User12", users);
            Assert.DoesNotContain("PC01", users);
            Assert.DoesNotContain("Contact01", users);
            // The StartsWith filter keeps out contacts that other tests add, such as AddedContact,
            // so the exact comparison holds in any test order.
            Assert.Equal(new[] { "Contact01", "Contact02" }, Names(manager.GetADObjects(ADObjectsType.AD_CONTACTS, "", "")).Where(name => name.StartsWith("Contact")).OrderBy(name => name));
            Assert.Contains("ExportGroup", Names(manager.GetADObjects(ADObjectsType.AD_GROUPS, "", "")));
            Assert.Equal(new[] { "PC01" }, Names(manager.GetADObjects(ADObjectsType.AD_COMPUTERS, "", "")).Where(name => name == "PC01"));
            // The test expects "sn=Smith" with the "&" operator to narrow users to exactly User01
            // to User03. OrderBy is there because result order is not part of the check.
            Assert.Equal(new[] { "User01", "User02", "User03" }, Names(manager.GetADObjects(ADObjectsType.AD_USERS, "sn=Smith", "&")).OrderBy(name => name));
        }

        [Fact]
        public void SavesHeaderRowsQuotedValuesAndTrialNames()
        {
            ADManager manager = Connect();
            ADObjectCollection users = manager.GetADObjects(ADObjectsType.AD_USERS, "", "");
            // With a limit of 10, the test expects the first 10 data rows to keep real names and
            // every later row to carry "Trial" in both name and cn.
            users.licenseLimit = 10;
            CountingHandler handler = new CountingHandler();
            // The log length is taken before saving, so ReadLog returns only what this save
            // appends to GeneralAD.log.
            long logLength = new FileInfo(Path.Combine(Logger.LogFolder, "GeneralAD.log")).Length;
            string[] lines = Save(manager, users, handler);

            string[] header = lines[0].Split(';');
            ArrayList names = ADManager.GetPropertiesNames()[(int)ADObjectsType.AD_USERS];
            Assert.Equal(names.Cast<string>(), header.Take(names.Count));
            Assert.Equal(header.Length, header.Distinct(StringComparer.OrdinalIgnoreCase).Count());
            Assert.Contains("Number of objects: " + users.searchResult.Count + ",", LoggerTests.ReadLog("GeneralAD", logLength));
            // One header record plus one per result. The handler must see indexes 0 to Count-1 in
            // order.
            Assert.Equal(users.searchResult.Count + 1, lines.Length);
            Assert.Equal(Enumerable.Range(0, users.searchResult.Count), handler.Saved);
            // A value holding the separator and quotes is wrapped in quotes, and its inner quotes
            // are doubled.
            Assert.Contains(lines, line => line.Contains("\"Sales; the \"\"North\"\" team\""));
            // A value with a line break stays quoted inside one record, which ReadRecords keeps
            // whole.
            Assert.Contains(lines, line => line.Contains(";\"Seeded user 2\nsecond line\";"));

            int nameColumn = Array.IndexOf(header, "name");
            int cnColumn = Array.IndexOf(header, "cn");
            // Skip(1) skips the header, so rows 1 to 10 are the licensed ones and Skip(11) is
            // everything after them.
            Assert.All(lines.Skip(1).Take(10), line => Assert.NotEqual("Trial", line.Split(';')[nameColumn]));
            Assert.All(lines.Skip(11), line => Assert.Equal("Trial", line.Split(';')[nameColumn]));
            Assert.All(lines.Skip(11), line => Assert.Equal("Trial", line.Split(';')[cnColumn]));

            ADObjectCollection quoted = manager.GetADObjects(ADObjectsType.AD_CONTACTS, "sn=Quoted", "&");
            quoted.licenseLimit = 10;
            Assert.StartsWith("\"Sales; North\";\"Sales; North\";", Save(manager, quoted, null)[1]);
            // With "," as the separator, a value containing commas is the one that gets quoted.
            Assert.Contains(",\"CN=Person,CN=Schema,CN=Configuration,DC=example,DC=lan\",", Save(manager, quoted, null, ",")[1]);
        }

        [Fact]
        public void NothingToSaveIsAnError()
        {
            ADManager manager = Connect();
            ADObjectCollection nobody = manager.GetADObjects(ADObjectsType.AD_USERS, "sn=Nobody", "&");
            // Assert.Throws needs the exact Exception type, not a subclass. An empty search is
            // expected to raise that plain type with this message.
            Exception error = Assert.Throws<Exception>(() => manager.SaveADObjects(nobody, Path.GetTempFileName(), null));
            Assert.Equal("Sorry, but there is nothing to save.", error.Message);

            string path = Path.GetTempFileName();
            CountingHandler failing = new CountingHandler { Failure = new InvalidOperationException("stopped") };
            Assert.Throws<InvalidOperationException>(() => manager.SaveADObjects(manager.GetADObjects(ADObjectsType.AD_USERS, "", ""), path, failing));
            // Opening the file with FileShare.None succeeds only if the interrupted save released
            // its handle.
            File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
            File.Delete(path);
        }

        [Fact]
        public void ListsThePropertyNamesOfAType()
        {
            List<string> names = Connect().GetADObjectProperties(ADObjectsType.AD_COMPUTERS).Cast<string>().ToList();
            Assert.Contains("dnshostname", names);
            Assert.Contains("samaccountname", names);
        }

        [Fact]
        public void AddsAContactOnce()
        {
            ADManager manager = Connect();
            Hashtable contact = new Hashtable();
            contact["name"] = "AddedContact";
            contact["sn"] = "Added";
            contact["objectclass"] = "contact";
            Assert.True(manager.AddADObject(contact, ADObjectsType.AD_CONTACTS));
            Assert.Contains("AddedContact", Names(manager.GetADObjects(ADObjectsType.AD_CONTACTS, "", "")));
            // A second add of the same contact is expected to return false rather than throw.
            Assert.False(manager.AddADObject(contact, ADObjectsType.AD_CONTACTS));
        }

        [Fact]
        public void RenamesTheNamedObject()
        {
            ADManager manager = Connect();
            Hashtable contact = new Hashtable();
            contact["name"] = "RenameMe";
            contact["objectclass"] = "contact";
            Assert.True(manager.AddADObject(contact, ADObjectsType.AD_CONTACTS));
            // The distinguished name assumes AddADObject created the contact directly under the
            // domain root.
            manager.RenameADObject(DirectoryServerFixture.Server, "CN=RenameMe,DC=example,DC=lan", DirectoryServerFixture.Password, "RenamedContact");
            List<string> contacts = Names(manager.GetADObjects(ADObjectsType.AD_CONTACTS, "", ""));
            Assert.Contains("RenamedContact", contacts);
            Assert.DoesNotContain("RenameMe", contacts);
        }
    }
}
