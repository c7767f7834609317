/*
 * Shows the given file names in a list with a Close button that both Enter and Escape trigger. The
 * title is the DocumentsInQueue resource text formatted with the file count.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace com.solvivo.gui.form
{
    /// <summary>
    /// Lists the files waiting in the signing queue.
    /// </summary>
    public class QueueForm : Form
    {
        private ListBox queueListBox;
        private Button closeButton;

        public QueueForm(List<string> files)
        {
            ResourceManager resources = new ResourceManager(typeof(ValreVik.resources.application));
            InitializeComponent();
            // The names are copied into the list here, so later changes to the caller's list do
            // not appear.
            queueListBox.Items.AddRange(files.ToArray());
            Text = string.Format(resources.GetString("DocumentsInQueue"), files.Count);
            closeButton.Text = resources.GetString("Close");
        }

        private void InitializeComponent()
        {
            this.queueListBox = new ListBox();
            this.closeButton = new Button();
            this.SuspendLayout();

            this.queueListBox.Dock = DockStyle.Fill;
            this.queueListBox.HorizontalScrollbar = true;
            this.queueListBox.Name = "queueListBox";

            this.closeButton.Dock = DockStyle.Bottom;
            this.closeButton.Name = "closeButton";
            this.closeButton.DialogResult = DialogResult.OK;

            this.ClientSize = new Size(520, 300);
            this.Controls.Add(this.queueListBox);
            this.Controls.Add(this.closeButton);
            this.AcceptButton = this.closeButton;
            this.CancelButton = this.closeButton;
            this.Name = "QueueForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
    }
}
