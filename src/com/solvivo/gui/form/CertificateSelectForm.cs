/*
 * Each showing rebuilds the list from the certificate store and the PKCS#11 token. Accept then
 * writes the chosen name, source and PIN into the shared Program.signManager. When the
 * navigator-tree flag is set, acceptance leads on to Program.mainForm.ShowNavigatorTree. The modal
 * path gets there after the dialog loop returns; the modeless path gets there right after hiding.
 * The accepted flag links these steps, so the tree step runs once per acceptance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using com.solvivo.signature;
using NLog;

namespace com.solvivo.gui.form
{
    /// <summary>
    /// Lists the certificates to sign with: the user's store certificates when local accept is
    /// enabled, and the PKCS#11 token's, which need a PIN. One instance is shown both modally and
    /// modeless, so closing only hides it.
    /// </summary>
    public class CertificateSelectForm : Form
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private ListBox certificateListBox;
        private Label labelPin;
        private TextBox textBoxPin;
        private Label labelStatus;
        private Button buttonAccept;
        private Button buttonCancel;
        private readonly ResourceManager resources;
        /// <summary>
        /// Starts true, so store certificates are listed until EnableRemoteAccept is called.
        /// </summary>
        private bool localAccept = true;
        private bool usingNavigatorTree = false;
        /// <summary>
        /// Set by Accept and consumed by ContinueToNavigatorTree. ShowDialog clears it before its
        /// loop, so an earlier acceptance is not carried over.
        /// </summary>
        private bool accepted = false;

        /// <summary>A list entry: the name shown and whether it lives on the token.</summary>
        private sealed class CertificateEntry
        {
            public string Name;
            public bool OnToken;

            public override string ToString()
            {
                // The ListBox displays items through ToString, so a token entry named Test reads
                // "Test (PKCS#11)".
                return OnToken ? Name + " (PKCS#11)" : Name;
            }
        }

        public CertificateSelectForm()
        {
            resources = new ResourceManager(typeof(ValreVik.resources.application));
            InitializeComponent();
            Text = resources.GetString("ChangeCertificate");
            labelPin.Text = resources.GetString("Password") + " (PIN):";
            buttonAccept.Text = resources.GetString("Accept");
            buttonCancel.Text = resources.GetString("Cancel");
        }

        public bool IsCertificateSelected()
        {
            // The answer comes from the shared sign manager, not from this form's list selection
            // or its accepted flag.
            return Program.signManager.isCertificate();
        }

        public void EnableLocalAccept()
        {
            localAccept = true;
        }

        /// <summary>
        /// Leaves only the token's certificates.
        /// </summary>
        public void EnableRemoteAccept()
        {
            // Takes effect the next time the form is shown, because the list is only built in
            // OnShown.
            localAccept = false;
        }

        public void setUsingNavigatorTree(bool value)
        {
            usingNavigatorTree = value;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Rebuilt on every showing, so a hidden modeless instance picks up certificates and
            // local/remote settings changed since it was last shown.
            LoadCertificates();
        }

        private void LoadCertificates()
        {
            certificateListBox.Items.Clear();
            // The PIN is cleared as well, so a PIN typed earlier is not reused for another
            // certificate.
            textBoxPin.Text = string.Empty;
            labelStatus.Text = string.Empty;
            if (localAccept)
            {
                // Store certificates are added first, so with local accept the default selection
                // is a store certificate whenever one exists.
                foreach (string name in LogicalCertificateStore.getCertificates)
                    certificateListBox.Items.Add(new CertificateEntry { Name = name });
            }
            try
            {
                foreach (string commonName in LogicalCertificateStore.GetPKICertificatesCommonNames())
                    certificateListBox.Items.Add(new CertificateEntry { Name = commonName, OnToken = true });
            }
            catch (Exception ex)
            {
                // No middleware or no token: only the store certificates are offered.
                log.Debug(ex, "No PKCS#11 certificates");
                // The message stays on the form so the user can see why no token certificates are
                // listed.
                labelStatus.Text = "PKCS#11: " + ex.Message;
            }
            // Preselects the first entry. With an empty list nothing is selected, and
            // UpdateControls disables Accept.
            if (certificateListBox.Items.Count > 0) certificateListBox.SelectedIndex = 0;
            UpdateControls();
        }

        private void UpdateControls()
        {
            CertificateEntry entry = certificateListBox.SelectedItem as CertificateEntry;
            textBoxPin.Enabled = entry != null && entry.OnToken;
            buttonAccept.Enabled = entry != null;
        }

        private void buttonAccept_Click(object sender, EventArgs e)
        {
            CertificateEntry entry = certificateListBox.SelectedItem as CertificateEntry;
            if (entry == null) return;
            // Store certificates need no PIN. For a token entry an empty PIN stops here, and the
            // sign manager is left unchanged.
            if (entry.OnToken && string.IsNullOrEmpty(textBoxPin.Text))
            {
                MessageBox.Show(this, resources.GetString("FieldCantBeEmpty"), resources.GetString("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // For a store entry SubjectCN becomes null and the PIN empty, so values from an
            // earlier token choice are not left behind.
            Program.signManager.CertificateName = entry.Name;
            Program.signManager.UseLocalCertificate = !entry.OnToken;
            Program.signManager.SubjectCN = entry.OnToken ? entry.Name : null;
            Program.signManager.Pin = entry.OnToken ? textBoxPin.Text : string.Empty;
            accepted = true;
            // In a modal loop, setting DialogResult ends ShowDialog, whose override then continues
            // to the tree. A modeless form has no such loop, so it hides and continues by itself.
            if (Modal)
            {
                DialogResult = DialogResult.OK;
                return;
            }
            Hide();
            ContinueToNavigatorTree();
        }

        /// <summary>
        /// These methods hide Form.ShowDialog rather than override it, so a call made through a
        /// Form reference skips the tree step.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            return ShowDialog(null);
        }

        /// <summary>
        /// The destination folder is asked once the modal loop has ended, so its own dialog does
        /// not run inside this one.
        /// </summary>
        public new DialogResult ShowDialog(IWin32Window owner)
        {
            // Cleared so that an acceptance left over from modeless use does not reach the tree
            // after a cancelled dialog.
            accepted = false;
            DialogResult result = base.ShowDialog(owner);
            ContinueToNavigatorTree();
            return result;
        }

        /// <summary>
        /// Dropped files go on to the destination folder once a certificate is accepted.
        /// </summary>
        private void ContinueToNavigatorTree()
        {
            // Returns unless a certificate was accepted and tree mode is on. Clearing the flag
            // first makes a repeated call do nothing.
            if (!accepted || !usingNavigatorTree) return;
            accepted = false;
            Program.mainForm.ShowNavigatorTree(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A modal dialog is only hidden by closing; the modeless one must not be disposed.
            if (e.CloseReason == CloseReason.UserClosing && !Modal)
            {
                // Cancelling the close keeps the instance for the next Show. Other close reasons,
                // such as application exit, still close it.
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        private void InitializeComponent()
        {
            this.certificateListBox = new ListBox();
            this.labelPin = new Label();
            this.textBoxPin = new TextBox();
            this.labelStatus = new Label();
            this.buttonAccept = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();

            this.certificateListBox.Location = new Point(12, 12);
            this.certificateListBox.Size = new Size(476, 160);
            this.certificateListBox.HorizontalScrollbar = true;
            this.certificateListBox.Name = "certificateListBox";
            this.certificateListBox.SelectedIndexChanged += delegate { UpdateControls(); };

            this.labelPin.Location = new Point(12, 185);
            this.labelPin.Size = new Size(110, 20);
            this.textBoxPin.Location = new Point(125, 182);
            this.textBoxPin.Size = new Size(150, 20);
            this.textBoxPin.Name = "textBoxPin";
            this.textBoxPin.UseSystemPasswordChar = true;

            this.labelStatus.Location = new Point(12, 210);
            this.labelStatus.Size = new Size(476, 32);
            this.labelStatus.ForeColor = SystemColors.GrayText;

            this.buttonAccept.Location = new Point(312, 248);
            this.buttonAccept.Size = new Size(85, 26);
            this.buttonAccept.Name = "buttonAccept";
            this.buttonAccept.Click += new EventHandler(this.buttonAccept_Click);

            this.buttonCancel.Location = new Point(403, 248);
            this.buttonCancel.Size = new Size(85, 26);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Click += delegate { if (!Modal) Hide(); };

            this.ClientSize = new Size(500, 286);
            this.Controls.AddRange(new Control[] { certificateListBox, labelPin, textBoxPin, labelStatus, buttonAccept, buttonCancel });
            this.AcceptButton = this.buttonAccept;
            this.CancelButton = this.buttonCancel;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CertificateSelectForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
    }
}
