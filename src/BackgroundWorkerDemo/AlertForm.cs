/*
 * A fixed-size, centred dialog with a message, a progress bar and a Cancel button. The owner sets
 * Message and ProgressValue and listens to Canceled, because the form has no control box of its
 * own.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BackgroundWorkerDemo
{
    /// <summary>
    /// The progress window SignManager shows while a batch is signed; Cancel raises Canceled.
    /// </summary>
    public class AlertForm : Form
    {
        private Label messageLabel;
        private ProgressBar progressBar;
        private Button cancelButton;

        public event EventHandler<EventArgs> Canceled;

        public AlertForm()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return messageLabel.Text; }
            set { messageLabel.Text = value; }
        }

        public int ProgressValue
        {
            get { return progressBar.Value; }
            // Out-of-range values are clamped instead of letting ProgressBar throw. With the
            // default 0..100, 150 becomes 100 and -5 becomes 0.
            set { progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, value)); }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            // With no handler attached, a click does nothing.
            if (Canceled != null)
                Canceled(this, e);
        }

        private void InitializeComponent()
        {
            this.messageLabel = new Label();
            this.progressBar = new ProgressBar();
            this.cancelButton = new Button();
            this.SuspendLayout();

            this.messageLabel.Location = new Point(12, 12);
            this.messageLabel.Size = new Size(360, 36);
            this.messageLabel.Name = "messageLabel";

            this.progressBar.Location = new Point(12, 52);
            this.progressBar.Size = new Size(360, 23);
            this.progressBar.Name = "progressBar";

            this.cancelButton.Location = new Point(297, 86);
            this.cancelButton.Size = new Size(75, 25);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);

            this.ClientSize = new Size(384, 121);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ControlBox = false;
            this.Name = "AlertForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "SolviVo Digital Signature Client";
            this.ResumeLayout(false);
        }
    }
}
