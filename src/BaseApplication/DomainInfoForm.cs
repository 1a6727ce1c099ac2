/*
 * A fixed modal dialog that collects a domain, a directory server address, a user name and a
 * password, and hands them back through read-only properties after ShowDialog returns. The domain
 * list is filled from ADManager.GetAllDomains once, when the form is built. AddField lays the four
 * fields out in rows 28 pixels apart, with OK and Cancel below them.
 */
namespace BaseApplication
{
    using System.Drawing;
    using System.Windows.Forms;
    using ADLibrary;

    /// <summary>
    /// Asks which domain to connect to: the domain, the AD server address, the user and the password.
    /// </summary>
    public class DomainInfoForm : Form
    {
        private ComboBox m_domainComboBox = new ComboBox();
        private TextBox m_serverTextBox = new TextBox();
        private TextBox m_userTextBox = new TextBox();
        private TextBox m_passwordTextBox = new TextBox();

        public DomainInfoForm()
        {
            Text = "Connect to domain";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(372, 163);

            // The combo box keeps its default editable style, so a name that is not in the list
            // can still be typed, and DomainName returns it.
            foreach (string domain in ADManager.GetAllDomains())
            {
                m_domainComboBox.Items.Add(domain);
            }
            // SelectedIndex = 0 would throw on an empty list, so the first entry is chosen only
            // when one exists.
            if (m_domainComboBox.Items.Count > 0)
            {
                m_domainComboBox.SelectedIndex = 0;
            }
            m_passwordTextBox.PasswordChar = '*';

            AddField("Domain:", m_domainComboBox, 12);
            AddField("AD server address:", m_serverTextBox, 40);
            AddField("User name:", m_userTextBox, 68);
            AddField("Password:", m_passwordTextBox, 96);

            Button okButton = new Button();
            okButton.Text = "OK";
            // A button that carries a DialogResult closes the modal form with that result without
            // a Click handler. AcceptButton and CancelButton also bind Enter and Esc to these
            // buttons.
            okButton.DialogResult = DialogResult.OK;
            okButton.SetBounds(204, 130, 75, 23);
            Button cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.SetBounds(285, 130, 75, 23);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        public string DomainName
        {
            get { return m_domainComboBox.Text.Trim(); }
        }

        public string ServerAddress
        {
            get { return m_serverTextBox.Text.Trim(); }
        }

        public string UserName
        {
            get { return m_userTextBox.Text.Trim(); }
        }

        public string Password
        {
            // The password is returned untrimmed, unlike the other fields, because spaces at its
            // ends may be part of it.
            get { return m_passwordTextBox.Text; }
        }

        private void AddField(string caption, Control field, int top)
        {
            Label label = new Label();
            label.Text = caption;
            // The label sits 3 pixels below its field's top so the two texts line up. For the row
            // at top 40, the label spans 43 to 60 and the field spans 40 to 61.
            label.SetBounds(12, top + 3, 110, 17);
            field.SetBounds(125, top, 235, 21);
            Controls.Add(label);
            Controls.Add(field);
        }
    }
}
