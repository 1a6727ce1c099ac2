/*
 * Keeps the licence state of one product in the current user's registry key named by the product
 * GUID. A stored registration code means the product is registered. Otherwise it is in a trial
 * that starts the first time the status is read and lasts 30 days. RegisterProduct stores a code
 * only after ProductRegisterCodes accepts it, and OfferRegisterProduct wraps it in a modal dialog
 * that reports the outcome. Each method opens the key with CreateSubKey, which makes the key when
 * it is missing, so no call depends on another having run first.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SystemLibrary
{
    /// <summary>
    /// Keeps the trial and the registration of a product under HKEY_CURRENT_USER\Software\<productGuid>.
    /// </summary>
    public class RegistrationManager
    {
        /// <summary>
        /// A trial started on day D is in trial through D+29 and expired from D+30, because the
        /// test is Today &lt; start + 30 days.
        /// </summary>
        private const int TRIAL_DAYS = 30;
        private const string TRIAL_START_VALUE = "TrialStart";
        private const string REGISTRATION_CODE_VALUE = "RegistrationCode";
        private const string DATE_FORMAT = "yyyy-MM-dd";

        private string m_keyPath;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="productGuid">The product, whose registration is kept.</param>
        public RegistrationManager(string productGuid)
        {
            m_keyPath = @"Software\" + productGuid;
        }

        /// <summary>
        /// Registered when a registration code is stored; else the trial, which starts at the first call.
        /// </summary>
        public REGISTRATION_STATUS GetRegistrationStatus()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(m_keyPath))
            {
                // A non-empty stored code decides the status before any trial date is read.
                if (!string.IsNullOrEmpty(key.GetValue(REGISTRATION_CODE_VALUE) as string))
                {
                    return REGISTRATION_STATUS.Registered;
                }

                string trialStart = key.GetValue(TRIAL_START_VALUE) as string;
                if (trialStart == null)
                {
                    // The first call writes today's date in the invariant yyyy-MM-dd form, so the
                    // stored text parses the same way under any culture.
                    trialStart = DateTime.Today.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                    key.SetValue(TRIAL_START_VALUE, trialStart);
                }

                DateTime startDate;
                // A stored date that does not parse in this form falls through to Expired, as does
                // any date 30 or more days back.
                if (DateTime.TryParseExact(trialStart, DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out startDate) &&
                    DateTime.Today < startDate.AddDays(TRIAL_DAYS))
                {
                    return REGISTRATION_STATUS.TrialPeriod;
                }
                return REGISTRATION_STATUS.Expired;
            }
        }

        /// <summary>
        /// Store the code when it is one of the product's codes.
        /// </summary>
        /// <returns>Was the product registered.</returns>
        public bool RegisterProduct(string code, ProductRegisterCodes codes)
        {
            if (codes == null || !codes.IsValidCode(code))
            {
                return false;
            }

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(m_keyPath))
            {
                // The code is stored trimmed, which matches the trimmed lookup in IsValidCode.
                key.SetValue(REGISTRATION_CODE_VALUE, code.Trim());
            }
            return true;
        }

        /// <summary>
        /// Ask for the registration code and register the product with it.
        /// </summary>
        public void OfferRegisterProduct(IWin32Window owner, ProductRegisterCodes codes)
        {
            // The using block disposes the dialog and its controls after whichever message box is
            // shown.
            using (Form dialog = new Form())
            {
                TextBox codeBox = new TextBox();
                codeBox.SetBounds(12, 32, 336, 20);
                Label label = new Label();
                label.Text = "Registration code:";
                label.SetBounds(12, 12, 336, 17);
                Button okButton = new Button();
                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                okButton.SetBounds(192, 64, 75, 23);
                Button cancelButton = new Button();
                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.SetBounds(273, 64, 75, 23);

                dialog.Text = "Register the product";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ClientSize = new Size(360, 99);
                dialog.Controls.AddRange(new Control[] { label, codeBox, okButton, cancelButton });
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;

                // Cancelling or closing the dialog leaves the registry untouched and shows no
                // message.
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                {
                    return;
                }

                if (RegisterProduct(codeBox.Text, codes))
                {
                    MessageBox.Show(owner, "Thank you for registering the product.", "Registration",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(owner, "The registration code is not valid. The product was not registered.", "Registration",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
