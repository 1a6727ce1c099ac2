using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace SystemLibrary
{
    /// <summary>
    /// Appends time-stamped lines to the file "Logs\<prefix>.log" beside the program.
    /// Several loggers of one prefix may write to the same file.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Guards the writes of all loggers.
        /// </summary>
        private static readonly object m_locker = new object();

        private FileStream m_stream;
        private StreamWriter m_writer;

        /// <summary>
        /// The folder of the log files.
        /// </summary>
        public static string LogFolder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"); }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="prefix">The name of the log file.</param>
        public Logger(string prefix)
        {
            // CreateDirectory does nothing when the folder already exists, so every logger can
            // call it.
            Directory.CreateDirectory(LogFolder);
            // Append opens the file at its end or creates it. Sharing read, write and delete lets
            // other loggers of the same prefix and outside readers open the file at the same time.
            m_stream = new FileStream(Path.Combine(LogFolder, prefix + ".log"),
                FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            // No byte order mark is written, so appending to an existing file never adds one in
            // the middle.
            m_writer = new StreamWriter(m_stream, new UTF8Encoding(false));
            // Each line is written through at once. Lines from several loggers therefore land
            // whole, and they are kept if the process dies.
            m_writer.AutoFlush = true;
        }

        /// <summary>
        /// Write a line to the log file.
        /// </summary>
        public void WriteToLog(LogLevel level, string message)
        {
            // The lock is static, so it orders the writes of every logger in the process, not only
            // this one's.
            lock (m_locker)
            {
                // After Close, lines are dropped without an error.
                if (m_writer == null)
                {
                    return;
                }
                // Another stream may have grown the file since this one last wrote. Seeking to the
                // end keeps this line from landing over theirs.
                m_stream.Seek(0, SeekOrigin.End);
                // The line starts with the local time to the millisecond, followed by the level
                // name in brackets.
                m_writer.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, message));
            }
        }

        /// <summary>
        /// Write a line and the exception to the log file.
        /// </summary>
        public void WriteToLog(LogLevel level, string message, Exception error)
        {
            // The exception's ToString, including its stack trace, follows on the next lines.
            WriteToLog(level, message + Environment.NewLine + error);
        }

        /// <summary>
        /// Write the information of the program and its loaded assemblies.
        /// </summary>
        public void DumpAssemplyInformation()
        {
            Assembly entry = Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly();
            WriteToLog(LogLevel.Info, "Assembly: " + entry.GetName().Name);
            WriteToLog(LogLevel.Info, "Version: " + entry.GetName().Version);
            WriteToLog(LogLevel.Info, "Location: " + entry.Location);
            WriteToLog(LogLevel.Info, "Runtime version: " + Environment.Version);
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                WriteToLog(LogLevel.Info, "Loaded assembly: " + loaded.FullName);
            }
        }

        /// <summary>
        /// Close the log file. Later lines are not written.
        /// </summary>
        public void Close()
        {
            // Calling Close a second time does nothing.
            lock (m_locker)
            {
                if (m_writer != null)
                {
                    m_writer.Close();
                    m_writer = null;
                }
            }
        }
    }
}
