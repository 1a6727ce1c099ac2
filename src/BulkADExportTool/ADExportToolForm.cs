/*
 * The main window lets the user check object types, pick a folder, and export each checked type
 * through ADManager into a CSV file named after the type. An export first checks the product
 * restriction and then makes sure a valid ADManager exists, asking for a domain if not. It then
 * runs ExportObjects once for each checked box, in box order. During a save, ADManager reports
 * progress to onADItemSaved, which shares m_exportedTypeName and m_savedCount with ExportObjects.
 */
namespace BulkADExportTool
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using ADLibrary;
    using BaseApplication;
    using SystemLibrary;

    /// <summary>
    /// The main window: exports the checked types of Active Directory objects to CSV files.
    /// </summary>
    public class ADExportToolForm : BaseAppForm, IEventsHandler
    {
        private const string EXPIRED_MESSAGE = "The trial period has expired. Register the product to export.";

        private List<CheckBox> m_typeCheckBoxes = new List<CheckBox>();
        private TextBox m_folderTextBox = new TextBox();
        private StatusStrip m_statusStrip = new StatusStrip();
        private ToolStripStatusLabel m_statusLabel = new ToolStripStatusLabel();
        private string m_exportedTypeName = "";
        private int m_savedCount = 0;

        public ADExportToolForm() :
            base("BulkADExportTool")
        {
            m_productGuid = "af9b9259-8c6e-4387-b989-f35514ffc49e";
            m_productRegCodes = new ADExportToolRegCodes();
            m_registrationManager = new RegistrationManager(m_productGuid);
            m_helpFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BulkADExportTool.html");
            m_feedbackLink = "mailto:support@example.com";
            m_InformationCenter.FeedbackLink = m_feedbackLink;

            InitializeComponent();
            ShowRegistrationStatus();

            // A failure to reach the current domain is only logged, and the first export then goes
            // through ConnectToDomain.
            try
            {
                m_ADManager = new ADManager();
            }
            catch (Exception error)
            {
                m_logger.WriteToLog(LogLevel.Error, "Could not connect to the current domain.", error);
            }
        }

        private void InitializeComponent()
        {
            Text = "Bulk AD Export Tool";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(440, 200);

            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("&File");
            fileMenu.DropDownItems.Add("&Connect to domain...", null, delegate { ConnectToDomain(); });
            fileMenu.DropDownItems.Add("E&xit", null, delegate { Close(); });
            ToolStripMenuItem helpMenu = new ToolStripMenuItem("&Help");
            helpMenu.DropDownItems.Add("&Help", null, delegate { ShowHelp(); });
            helpMenu.DropDownItems.Add("Send &feedback...", null, delegate { ShowFeedbackForm(); });
            helpMenu.DropDownItems.Add("&Register...", null, delegate(object sender, EventArgs e)
            {
                ProcessRegisterToolStripMenuItemClick(sender, e);
                ShowRegistrationStatus();
            });
            menu.Items.Add(fileMenu);
            menu.Items.Add(helpMenu);
            MainMenuStrip = menu;

            GroupBox typesGroupBox = new GroupBox();
            typesGroupBox.Text = "Export";
            typesGroupBox.SetBounds(12, 32, 416, 52);
            AddTypeCheckBox(typesGroupBox, "Users", ADObjectsType.AD_USERS);
            AddTypeCheckBox(typesGroupBox, "Contacts", ADObjectsType.AD_CONTACTS);
            AddTypeCheckBox(typesGroupBox, "Groups", ADObjectsType.AD_GROUPS);
            AddTypeCheckBox(typesGroupBox, "Computers", ADObjectsType.AD_COMPUTERS);

            Label folderLabel = new Label();
            folderLabel.Text = "Output folder:";
            folderLabel.SetBounds(12, 101, 90, 17);
            m_folderTextBox.Name = "folderTextBox";
            m_folderTextBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            m_folderTextBox.SetBounds(105, 98, 242, 21);
            Button browseButton = new Button();
            browseButton.Name = "browseButton";
            browseButton.Text = "Browse...";
            browseButton.SetBounds(353, 96, 75, 23);
            browseButton.Click += new EventHandler(BrowseButton_Click);

            Button exportButton = new Button();
            exportButton.Name = "exportButton";
            exportButton.Text = "Export";
            exportButton.SetBounds(353, 140, 75, 23);
            exportButton.Click += new EventHandler(ExportButton_Click);

            LinkLabel feedbackLinkLabel = new LinkLabel();
            feedbackLinkLabel.Name = "feedbackLinkLabel";
            feedbackLinkLabel.Text = "Feedback";
            feedbackLinkLabel.SetBounds(12, 145, 100, 17);
            feedbackLinkLabel.LinkClicked += delegate { ShowFeedbackControl(); };

            m_statusStrip.Name = "statusStrip";
            m_statusStrip.Font = Font;
            m_statusLabel.Name = "statusLabel";
            m_statusLabel.Spring = true;
            m_statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            m_statusStrip.Items.Add(m_statusLabel);

            Controls.AddRange(new Control[] { typesGroupBox, folderLabel, m_folderTextBox, browseButton,
                exportButton, feedbackLinkLabel, m_statusStrip, menu });
        }

        private void AddTypeCheckBox(GroupBox typesGroupBox, string typeName, ADObjectsType objectType)
        {
            CheckBox typeCheckBox = new CheckBox();
            typeCheckBox.Name = typeName.ToLower() + "CheckBox";
            typeCheckBox.Text = typeName;
            typeCheckBox.Tag = objectType;
            typeCheckBox.Checked = true;
            // The list count before the add sets the offset, so the boxes sit 100 pixels apart:
            // Users at 12, Contacts at 112, Groups at 212 and Computers at 312.
            typeCheckBox.SetBounds(12 + 100 * m_typeCheckBoxes.Count, 20, 95, 24);
            typesGroupBox.Controls.Add(typeCheckBox);
            m_typeCheckBoxes.Add(typeCheckBox);
        }

        private void SetStatus(string text)
        {
            m_statusLabel.Text = text;
            // Refresh repaints the strip at once, so progress set during a long save shows before
            // the click handler returns.
            m_statusStrip.Refresh();
        }

        private void ShowRegistrationStatus()
        {
            if (!CheckProductRestriction())
            {
                SetStatus(EXPIRED_MESSAGE);
            }
            else if (m_limitedFunctionality)
            {
                // The limit counts the rows kept as they are, so the first changed row is one past
                // it; a limit of 10 names row 11.
                SetStatus("Trial version: cn and name read \"Trial\" from the row " + (m_rowsFromAD_RegLimit + 1) + " on.");
            }
            else
            {
                SetStatus("Ready.");
            }
        }

        private void ConnectToDomain()
        {
            if (m_domainInfoForm == null || m_domainInfoForm.ShowDialog(this) != DialogResult.OK)
            {
                SetStatus("Not connected to a domain.");
                return;
            }

            SetStatus("Connecting to " + m_domainInfoForm.DomainName + "...");
            m_ADManager = new ADManager(m_domainInfoForm.ServerAddress, m_domainInfoForm.DomainName,
                m_domainInfoForm.UserName, m_domainInfoForm.Password);
            SetStatus(m_ADManager.IsValid() ?
                "Connected to " + m_domainInfoForm.DomainName + "." :
                "Could not connect to " + m_domainInfoForm.DomainName + ". The log has the details.");
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = m_folderTextBox.Text;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    m_folderTextBox.Text = dialog.SelectedPath;
                }
            }
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            if (!CheckProductRestriction())
            {
                SetStatus(EXPIRED_MESSAGE);
                return;
            }

            // The second check stops the export when the dialog was cancelled or the new manager
            // is not valid. ConnectToDomain has already set the status for both cases.
            if (m_ADManager == null || !m_ADManager.IsValid())
            {
                ConnectToDomain();
                if (m_ADManager == null || !m_ADManager.IsValid())
                {
                    return;
                }
            }

            List<string> results = new List<string>();
            foreach (CheckBox typeCheckBox in m_typeCheckBoxes)
            {
                if (typeCheckBox.Checked)
                {
                    // The Tag holds the ADObjectsType set by AddTypeCheckBox. The box text serves
                    // as the type name in both the file name and the status, for example
                    // Users.csv.
                    results.Add(ExportObjects((ADObjectsType)typeCheckBox.Tag, typeCheckBox.Text));
                }
            }
            // The per-type results are joined with spaces, as in "Users: 25 saved. Groups: 4
            // saved.".
            SetStatus(results.Count == 0 ? "Check the objects to export." : string.Join(" ", results));
        }

        private string ExportObjects(ADObjectsType objectType, string typeName)
        {
            m_exportedTypeName = typeName;
            m_savedCount = 0;
            try
            {
                ADObjectCollection collection = m_ADManager.GetADObjects(objectType, "", "");
                // The collection takes the form's row limit, so SaveADObjects writes the rows past
                // it with "Trial" as cn and name.
                collection.licenseLimit = m_rowsFromAD_RegLimit;
                m_ADManager.SaveADObjects(collection, Path.Combine(m_folderTextBox.Text, typeName + ".csv"), this);
                // m_savedCount is reset above and raised only by onADItemSaved, so a type with
                // nothing saved reports 0.
                return typeName + ": " + m_savedCount + " saved.";
            }
            catch (Exception error)
            {
                // A failed search or save is logged and becomes this type's status text, and the
                // loop in ExportButton_Click goes on with the next checked type.
                m_logger.WriteToLog(LogLevel.Error, "Could not export the " + typeName + ".", error);
                return typeName + ": " + error.Message;
            }
        }

        public void onADItemSaved(int index)
        {
            // The index is zero-based, so the count is index plus one: index 4 means 5 objects
            // saved.
            m_savedCount = index + 1;
            SetStatus(m_exportedTypeName + ": " + m_savedCount + " saved...");
        }
    }
}
