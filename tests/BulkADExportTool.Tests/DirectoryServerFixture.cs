/*
 * Starts the directory server script before the tests of the "Directory server" collection and
 * stops it after them. The constants hold the connection values those tests use. The script is
 * found by searching upward from the test binaries' folder and is run through /bin/sh, and a
 * non-zero exit aborts the fixture.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BulkADExportTool.Tests
{
    /// <summary>
    /// Starts the directory server of stubs/samba-ad.sh for the tests of its collection, and stops it after them.
    /// </summary>
    public class DirectoryServerFixture : IDisposable
    {
        public const string Server = "localhost";
        public const string Domain = "example.lan";
        public const string User = "Administrator@example.lan";
        public const string Password = "Passw0rd!";

        public DirectoryServerFixture()
        {
            RunScript("start");
        }

        public void Dispose()
        {
            RunScript("stop");
        }

        private static void RunScript(string command)
        {
            // Walks up from the binaries' folder until stubs/samba-ad.sh exists. If no ancestor
            // has it, Parent eventually returns null and the next check throws.
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "stubs", "samba-ad.sh")))
            {
                folder = folder.Parent;
            }
            // The path is quoted so that folders with spaces still reach the shell as one
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("/bin/sh", "\"" + Path.Combine(folder.FullName, "stubs", "samba-ad.sh") + "\" " + command);
            start.UseShellExecute = false;
            using (Process script = Process.Start(start))
            {
                script.WaitForExit();
                // Throwing here fails fixture setup, and with it every test of the collection.
                if (script.ExitCode != 0)
                {
                    throw new InvalidOperationException("stubs/samba-ad.sh " + command + " failed with " + script.ExitCode);
                }
            }
        }
    }

    [CollectionDefinition("Directory server")]
    public class DirectoryServerCollection : ICollectionFixture<DirectoryServerFixture>
    {
    }
}
