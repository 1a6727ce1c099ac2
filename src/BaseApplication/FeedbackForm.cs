namespace BaseApplication
{
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// The feedback dialog: the FeedbackControl in a form of its own.
    /// </summary>
    public class FeedbackForm : Form
    {
        public FeedbackForm(InformationCenter infoCenter)
        {
            Text = "Send feedback";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 260);
            // The control gets this form as owner, so Send and Close close this form.
            Controls.Add(new FeedbackControl(this, infoCenter));
        }
    }
}
