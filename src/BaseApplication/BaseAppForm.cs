/*
 * A Windows Forms base form for application windows. The logging constructor opens a logger,
 * writes assembly and system details, builds the domain info form, and closes the logger when the
 * form closes. CheckProductRestriction reads the registration status and sets the functionality
 * flag and the AD row limit. The register menu handler offers registration and then re-runs that
 * check. Help, the feedback dialog and the in-form feedback control all share one
 * InformationCenter. Registration logic stays inert until a derived form assigns
 * m_registrationManager, which nothing here sets.
 */
namespace BaseApplication
{
    using System;
    using System.Diagnostics;
    using System.Windows.Forms;
    using System.IO;
    using ADLibrary;
    using SystemLibrary;

    public class BaseAppForm : Form
    {
        static protected string m_productGuid = "";
        static protected string m_purchaseLink = "";
        protected string m_feedbackLink = "";

        protected ADManager m_ADManager = null;
        protected RegistrationManager m_registrationManager = null;
        protected DomainInfoForm m_domainInfoForm = null;
        protected Logger m_logger = null;
        protected ProductRegisterCodes m_productRegCodes = null;
        protected HighPerformanceTimer m_timer = new HighPerformanceTimer();
        /// <summary>
        /// Both values start restricted: limited functionality with a limit of 10 AD rows. Only a
        /// Registered status lifts them, to false and -1.
        /// </summary>
        protected Boolean m_limitedFunctionality = true;
        protected int m_rowsFromAD_RegLimit = 10;
        protected InformationCenter m_InformationCenter = new InformationCenter();
        protected String m_helpFilePath = "";
        static protected object m_locker = new object();

        /// <summary>
        /// Leaves m_logger null, so every logger-guarded method skips logging, and no FormClosed
        /// handler is attached.
        /// </summary>
        public BaseAppForm() :
            base()
        {
        }
        public BaseAppForm(String loggerPrefix)
        {
            // The logger is created first because a DomainInfoForm construction failure below is
            // reported through it. That failure is swallowed, leaving m_domainInfoForm null.
            m_logger = new Logger(loggerPrefix);
            m_logger.DumpAssemplyInformation();

            SystemInfo systemInfo = new SystemInfo();
            if (systemInfo != null)
            {
                systemInfo.DumpSystemInfo();
            }

            try
            {
                m_domainInfoForm = new DomainInfoForm();
            }
            catch (System.Exception error)
            {
                m_logger.WriteToLog(LogLevel.Debug, "Could not initialize the Domain form. ", error);
            }

            FormClosed += new FormClosedEventHandler(BaseAppForm_FormClosed);
        }

        public InformationCenter GetInfoCenter()
        {
            return m_InformationCenter;
        }

        /// <summary>
        /// Returns false when a dependency is missing, the registration has expired or the status
        /// query throws. Otherwise it returns true. For example, Registered gives a limited flag of
        /// false and a row limit of -1, then true. TrialPeriod sets limited to true and keeps the
        /// current row limit. Any other status returns true with both values unchanged.
        /// </summary>
        protected Boolean CheckProductRestriction()
        {
            if ((m_registrationManager == null) || (m_logger == null))
            {
                return false;
            }

            try
            {
                m_logger.WriteToLog(LogLevel.Startup, "Try to check the program startup events...");
                REGISTRATION_STATUS Status = m_registrationManager.GetRegistrationStatus();

                if (Status == REGISTRATION_STATUS.Expired)
                {
                    m_logger.WriteToLog(LogLevel.Error, "The product registration is expired.");
                    return false;
                }
                else if (Status == REGISTRATION_STATUS.TrialPeriod)
                {
                    m_limitedFunctionality = true;
                    m_logger.WriteToLog(LogLevel.Warning, "The product has the trial period.");
                }
                else if (Status == REGISTRATION_STATUS.Registered)
                {
                    m_limitedFunctionality = false;
                    m_rowsFromAD_RegLimit = -1;
                }
            }
            catch (System.Exception error)
            {
                m_logger.WriteToLog(LogLevel.Warning, "Contact the company. Some error has occurred. The product has the trial period.", error);
                return false;
            }

            return true;
        }

        protected void ProcessRegisterToolStripMenuItemClick(object sender, EventArgs e)
        {
            if ((m_registrationManager == null) || (m_logger == null))
            {
                return;
            }

            REGISTRATION_STATUS Status = m_registrationManager.GetRegistrationStatus();
            // An already registered product gets only an information box, and no registration
            // offer is shown.
            if (Status == REGISTRATION_STATUS.Registered)
            {
                MessageBox.Show(this, "The product was already registered.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            m_registrationManager.OfferRegisterProduct(this, m_productRegCodes);
            // Re-reads the status so the flags match whatever the user did in the offer. The
            // boolean result is ignored.
            CheckProductRestriction();
        }

        protected void ShowHelp()
        {
            try
            {
                // A missing file is both logged and shown to the user. An exception from
                // Process.Start is only logged at Debug level, with no message box.
                if (File.Exists(m_helpFilePath))
                {
                    Process.Start(m_helpFilePath);
                }
                else
                {
                    if (m_logger != null) m_logger.WriteToLog(LogLevel.Info, "Could not open the help file (\"" + m_helpFilePath + "\")");
                    MessageBox.Show(this, "Could not open the help file (\"" + m_helpFilePath + "\")", " Help error.", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            catch (System.Exception error)
            {
                if (m_logger != null) m_logger.WriteToLog(LogLevel.Debug, "Could not open the help file (\"" + m_helpFilePath + "\")", error);
            }
        }

        protected void ShowFeedbackForm()
        {
            // The dialog runs modally and is disposed as soon as it closes.
            using (FeedbackForm dlg = new FeedbackForm(GetInfoCenter()))
            {
                dlg.ShowDialog();
            }
        }

        protected void ShowFeedbackControl()
        {
            // The control is hosted in this form's Controls collection and brought in front of
            // existing controls. That collection owns it, so it is not disposed here.
            FeedbackControl feedbackControl = new FeedbackControl(this, GetInfoCenter());
            Controls.Add(feedbackControl);
            feedbackControl.BringToFront();
            feedbackControl.Focus();
        }

        /// <summary>
        /// Attached only by the logging constructor. It releases the logger once the form has
        /// closed.
        /// </summary>
        private void BaseAppForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (m_logger != null)
            {
                m_logger.Close();
            }
        }
    }
}
