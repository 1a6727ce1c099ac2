/*
 * Tests that Logger writes level, message and exception text to a file named after its prefix in
 * Logger.LogFolder, and ignores writes after Close. It also tests that two loggers sharing one
 * prefix interleave their lines in call order. Each test uses a GUID prefix, so its file holds
 * only its own lines. ReadLog is also used by other test classes to read logs from a byte offset.
 */
using System;
using System.IO;
using SystemLibrary;
using Xunit;

namespace BulkADExportTool.Tests
{
    public class LoggerTests
    {
        internal static string ReadLog(string prefix, long from = 0)
        {
            // Sharing ReadWrite and Delete lets the file be read while a logger still holds it
            // open.
            using (FileStream stream = new FileStream(Path.Combine(Logger.LogFolder, prefix + ".log"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(stream))
            {
                // The offset counts bytes, and the seek happens before the reader's first read, so
                // reading starts there.
                stream.Seek(from, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void WritesLevelMessageAndException()
        {
            string prefix = "LoggerTest" + Guid.NewGuid().ToString("N");
            Logger logger = new Logger(prefix);
            logger.WriteToLog(LogLevel.Warning, "first message");
            logger.WriteToLog(LogLevel.LL_FATAL, "second message", new InvalidOperationException("broken thing"));
            logger.Close();
            logger.WriteToLog(LogLevel.Info, "after close");

            // Blank lines are dropped, so the indexes below count only lines with text.
            string[] lines = ReadLog(prefix).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.EndsWith("[Warning] first message", lines[0]);
            Assert.EndsWith("[LL_FATAL] second message", lines[1]);
            // The exception is expected on its own line, after the message it belongs to.
            Assert.Contains("InvalidOperationException: broken thing", lines[2]);
            Assert.DoesNotContain("after close", string.Join("\n", lines));
        }

        [Fact]
        public void TwoLoggersOfOnePrefixWriteSideBySide()
        {
            string prefix = "LoggerTest" + Guid.NewGuid().ToString("N");
            Logger first = new Logger(prefix);
            Logger second = new Logger(prefix);
            first.WriteToLog(LogLevel.INFO, "one");
            second.WriteToLog(LogLevel.INFO, "two");
            // Interleaved writes through two loggers must reach the file in this exact order, each
            // write landing before the next one starts.
            first.WriteToLog(LogLevel.INFO, "three");
            first.Close();
            second.Close();

            string[] lines = ReadLog(prefix).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("one", lines[0]);
            Assert.EndsWith("two", lines[1]);
            Assert.EndsWith("three", lines[2]);
        }
    }
}
