namespace BaseApplication
{
    using System;
    using System.Diagnostics;
    using System.Reflection;
    using SystemLibrary;

    /// <summary>
    /// Gathers the information that goes with a feedback, and sends the feedback by its link.
    /// </summary>
    public class InformationCenter
    {
        private string m_productName = "";
        private string m_productVersion = "";
        private string m_feedbackLink = "";

        public InformationCenter()
        {
            // The entry assembly can be null when the process did not start from managed code; the
            // calling assembly then names the product instead.
            AssemblyName product = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName();
            m_productName = product.Name;
            m_productVersion = product.Version.ToString();
        }

        /// <summary>
        /// The link (mailto:) that a feedback is sent to.
        /// </summary>
        public string FeedbackLink
        {
            get { return m_feedbackLink; }
            set { m_feedbackLink = value; }
        }

        /// <summary>
        /// The product, the system and the log folder, one a line.
        /// </summary>
        public string GetInformation()
        {
            // The log folder is listed so that a feedback tells where the program's log files are.
            return "Product: " + m_productName + " " + m_productVersion + Environment.NewLine +
                "OS: " + Environment.OSVersion + Environment.NewLine +
                "Runtime version: " + Environment.Version + Environment.NewLine +
                "Log folder: " + Logger.LogFolder;
        }

        /// <summary>
        /// Open the feedback link with the text and the information as subject and body.
        /// </summary>
        public void SendFeedback(string text)
        {
            string subject = m_productName + " " + m_productVersion + " feedback";
            string body = text + Environment.NewLine + Environment.NewLine + GetInformation();
            // Subject and body are escaped so that spaces, line breaks, "&" and "?" in the text
            // stay inside their own query fields. Process.Start hands the mailto link to the
            // shell's mail handler.
            Process.Start(m_feedbackLink + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body));
        }
    }
}
