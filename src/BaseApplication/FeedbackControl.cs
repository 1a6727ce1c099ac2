/*
 * A panel with a multi-line text box and Send and Close buttons that passes the typed text to
 * InformationCenter.SendFeedback. It fills its owner form, which is either the FeedbackForm dialog
 * or another form it was added to. CloseFeedback removes it in the way that fits that owner. When
 * a send throws, the control stays open with the text kept, so the user can try again.
 */
namespace BaseApplication
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Takes the user's feedback and sends it by the information center. It lies on its owner form
    /// until it is closed; the FeedbackForm hosts it as a dialog.
    /// </summary>
    public class FeedbackControl : UserControl
    {
        private Form m_owner;
        private InformationCenter m_infoCenter;
        private TextBox m_messageTextBox = new TextBox();

        public FeedbackControl(Form owner, InformationCenter infoCenter)
        {
            m_owner = owner;
            m_infoCenter = infoCenter;
            Dock = DockStyle.Fill;

            Label label = new Label();
            label.Text = "Your feedback:";
            label.Dock = DockStyle.Top;
            m_messageTextBox.Name = "messageTextBox";
            m_messageTextBox.Multiline = true;
            m_messageTextBox.ScrollBars = ScrollBars.Vertical;
            m_messageTextBox.Dock = DockStyle.Fill;

            Button sendButton = new Button();
            sendButton.Name = "sendButton";
            sendButton.Text = "Send";
            sendButton.Click += new EventHandler(SendButton_Click);
            Button closeButton = new Button();
            closeButton.Name = "closeButton";
            closeButton.Text = "Close";
            closeButton.Click += new EventHandler(CloseButton_Click);
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            // A right-to-left flow places the first added button, Close, at the right edge and
            // Send to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 32;
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(sendButton);

            // Docked controls are laid out from the last added to the first. The buttons and the
            // label therefore take the bottom and top strips before the fill-docked text box takes
            // what is left.
            Controls.Add(m_messageTextBox);
            Controls.Add(label);
            Controls.Add(buttons);
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            try
            {
                m_infoCenter.SendFeedback(m_messageTextBox.Text);
                CloseFeedback();
            }
            catch (Exception error)
            {
                MessageBox.Show(m_owner, "Could not send the feedback: " + error.Message, "Feedback error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            CloseFeedback();
        }

        private void CloseFeedback()
        {
            // A dialog owner is closed as a whole. On any other form, the control takes itself off
            // the owner's controls and disposes itself, and the form stays open.
            if (m_owner is FeedbackForm)
            {
                m_owner.Close();
                return;
            }
            m_owner.Controls.Remove(this);
            Dispose();
        }
    }
}
