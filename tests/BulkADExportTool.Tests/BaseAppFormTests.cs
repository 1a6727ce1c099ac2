/*
 * Tests BaseAppForm through a subclass that exposes its protected logger and feedback control. One
 * test checks what the form logs at startup and that closing the form also closes its logger. The
 * other checks that the feedback control's close button removes the control from its owner. Log
 * checks read files under Logger.LogFolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BaseApplication;
using SystemLibrary;
using Xunit;

namespace BulkADExportTool.Tests
{
    public class BaseAppFormTests
    {
        /// <summary>
        /// Exposes the protected m_logger and ShowFeedbackControl so the tests can reach them.
        /// </summary>
        private class TestAppForm : BaseAppForm
        {
            public TestAppForm(string loggerPrefix) : base(loggerPrefix)
            {
            }

            public Logger Log
            {
                get { return m_logger; }
            }

            public void OpenFeedbackControl()
            {
                ShowFeedbackControl();
            }
        }

        [Fact]
        public void LogsTheAssemblyAndSystemInformationAndClosesTheLogWithTheForm()
        {
            // A GUID prefix gives a fresh log file, so reading it from offset 0 sees only this
            // form's output.
            string prefix = "BaseAppFormTest" + Guid.NewGuid().ToString("N");
            FileInfo systemInfoLog = new FileInfo(Path.Combine(Logger.LogFolder, "SystemInfo.log"));
            // SystemInfo.log is shared and may not exist yet. Its length before the form starts
            // limits the check to what this form appends.
            long systemInfoLength = systemInfoLog.Exists ? systemInfoLog.Length : 0;
            TestAppForm form = new TestAppForm(prefix);
            form.Show();
            form.Close();
            // This write comes after Close and must not reach the file (see the DoesNotContain
            // check below).
            form.Log.WriteToLog(LogLevel.Info, "after close");

            string log = LoggerTests.ReadLog(prefix);
            Assert.Contains("Runtime version: ", log);
            Assert.Contains("Loaded assembly: BaseApplication", log);
            Assert.DoesNotContain("after close", log);
            Assert.Contains("Try to Dump System Info.", LoggerTests.ReadLog("SystemInfo", systemInfoLength));
        }

        [Fact]
        public void ClosedFeedbackControlLeavesItsOwner()
        {
            using (TestAppForm form = new TestAppForm("BaseAppFormTest"))
            {
                form.Show();
                form.OpenFeedbackControl();
                FeedbackControl control = form.Controls.OfType<FeedbackControl>().Single();
                ((Button)control.Controls.Find("closeButton", true).Single()).PerformClick();
                Assert.Empty(form.Controls.OfType<FeedbackControl>());
                form.Close();
            }
        }
    }
}
