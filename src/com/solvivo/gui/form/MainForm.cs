/*
 * Main window of a PDF signing client. Dropped files and folders add PDF paths to the shared
 * static queue `filePaths`. The drop handler then walks the user through certificate choice and
 * target folder choice before calling `Program.signManager.sign()`. The Search menu takes a second
 * route: it downloads chosen remote documents into a temp folder, queues them, records their IDs
 * in `docsDict`, and signs with `PDF` set to true. Signing progress arrives through
 * `AddFileToTable`, on either thread, as grid rows. `UpdateQueueControls` keeps the status label
 * and the two queue buttons in line with the queue count.
 */
using LDOfficeCore.bean;
using LDOfficeCore.Document;
using LDOfficeCore.form;
using LDOfficeCore.logic;
using ValreVik.config;
using LDOfficeCore.util;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Resources;

namespace com.solvivo.gui.form
{
    /// <summary>
    /// Main form reached elsewhere as `Program.mainForm`. It owns the progress grid, the cached
    /// dialogs and the temp folder for downloaded documents.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Status codes for `AddFileToTable`. `STATUS_ADDING` appends a new row. The other four
        /// replace the last row, so each of them expects the matching ADDING row to be the most
        /// recent one.
        /// </summary>
        public const int STATUS_ADDING = 1;
        public const int STATUS_ADDED = 2;
        public const int STATUS_ERROR = 3;
        public const int STATUS_SKIP = 4;
        public const int STATUS_UPDATED = 5;
        /// <summary>
        /// One NLog logger shared by every instance of this form.
        /// </summary>
        static NLog.Logger log = LogManager.GetCurrentClassLogger();
        private CertificateSelectForm certificateSelectForm;
        private ServerConfigurationForm serverConfigForm;
        private SignatureConfigurationForm signatureConfigForm;
        /// <summary>
        /// Shared queue of absolute file paths to sign. It is static, so every caller of
        /// `GetFilePaths` sees this same list. Its `Count` drives the status label and the enabled
        /// state of both queue buttons.
        /// </summary>
        public static List<String> filePaths = new List<String>();
        private System.Windows.Forms.DataGridViewTextBoxColumn fileColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn dateColumn;
        /// <summary>
        /// Set to false before signing dropped or retried local files, and set to true only in the
        /// search path just before `sign()`.
        /// </summary>
        public bool PDF = false;
        private System.Windows.Forms.MenuStrip mainMenu;
        private System.Windows.Forms.ToolStripMenuItem mFileMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mServerConfigurationMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mSignatureConfigurationMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mExitMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mHelpMenuItem;
        private System.Windows.Forms.ToolStripMenuItem mAboutMenuItem;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel statusLabel;
        private System.Windows.Forms.ToolStripStatusLabel statusSpring;
        private System.Windows.Forms.ToolStripButton showQueueButton;
        private System.Windows.Forms.ToolStripButton retryQueueButton;
        private System.Windows.Forms.DataGridView dataGridView;
        private System.Windows.Forms.ToolStripMenuItem mSearchMenuItem;
        /// <summary>
        /// Maps each timestamp-prefixed temp file name to an `LDDocument` holding the remote
        /// document ID and original file name. It is cleared at the start of each search batch.
        /// </summary>
        public static Dictionary<string, LDDocument> docsDict = new Dictionary<string, LDDocument>();
        /// <summary>
        /// `ResourceManager.GetString` returns null for a missing key, which is why several lookups
        /// below fall back with `??`.
        /// </summary>
        private System.Resources.ResourceManager resources = null;

        /// <summary>
        /// Drops the cached folder tree so the next `GetTreeForm` builds a new one with the current
        /// account, and clears the sign manager's target folder. It does nothing if no tree form
        /// has been built yet.
        /// </summary>
        public void Reload()
        {
            if (treeForm != null)
            {
                treeForm.Close();
                treeForm.Dispose();
                treeForm = null;
                Program.signManager.setTargetFolderLD(null);
            }
        }

        public MainForm()
        {
            // Must exist before `ApplyLocalization` and `AddFileToTable`, which both read every
            // visible text from it.
            resources = new System.Resources.ResourceManager(typeof(ValreVik.resources.application));

            this.PDF = false;
            // Creates the controls that the rest of the constructor configures, so it must run
            // first.
            InitializeComponent();
            try
            {
                // If the icon cannot be read from the executable, the exception is swallowed and
                // the form keeps its default icon.
                this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            }
            catch
            {
            }

            // Without this flag the `DragEnter` and `DragDrop` handlers wired in
            // `InitializeComponent` never fire.
            this.AllowDrop = true;

            // Column 0 fills the remaining width and holds the status word followed by the file
            // name.
            fileColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            fileColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            fileColumn.Resizable = System.Windows.Forms.DataGridViewTriState.True;
            fileColumn.ReadOnly = true;
            fileColumn.ValueType = typeof(String);

            // Column 1 has a fixed width of 120 px and holds the `DateTime` of the status change.
            // `AddFileToTable` colours its cell background to show the outcome.
            dateColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            dateColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            dateColumn.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            dateColumn.ReadOnly = true;
            dateColumn.Width = 120;
            dateColumn.ValueType = typeof(System.DateTime);

            // The grid needs both columns before `AddFileToTable` adds its two-value `object[]`
            // rows.
            dataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewTextBoxColumn[] { fileColumn, dateColumn });

            // Runs after the columns exist, because it sets their header texts.
            ApplyLocalization();
            // A single certificate dialog is reused by the drop, retry and search flows. Each flow
            // switches it between local and remote acceptance before showing it.
            certificateSelectForm = new CertificateSelectForm();
            
            // Initialize queue controls
            UpdateQueueControls();
        }

        /// <summary>
        /// Replaces the designer default texts with resource strings. Keys read without `??`
        /// produce null text if they are missing.
        /// </summary>
        private void ApplyLocalization() {
            fileColumn.HeaderText = resources.GetString("FileName");
            dateColumn.HeaderText = resources.GetString("Time");
            
            this.Text = resources.GetString("SolviVoDigitalSignatureClient");
            // The "DocumentsInQueue" resource is a format string whose `{0}` is the queue count.
            // It starts at 0 here.
            statusLabel.Text = string.Format(resources.GetString("DocumentsInQueue"), 0);
            
            mFileMenuItem.Text = resources.GetString("File");
            mServerConfigurationMenuItem.Text = "Server configuration";
            mSignatureConfigurationMenuItem.Text = "Signature configuration";
            mExitMenuItem.Text = resources.GetString("Exit");
            mHelpMenuItem.Text = resources.GetString("Help");
            mAboutMenuItem.Text = resources.GetString("About");
            mSearchMenuItem.Text = resources.GetString("Search");
            
            // These lines overwrite the two literal texts set above whenever the resource keys
            // exist.
            mServerConfigurationMenuItem.Text = resources.GetString("ServerConfiguration") ?? "Server configuration";
            mSignatureConfigurationMenuItem.Text = resources.GetString("SignatureConfiguration") ?? "Signature configuration";
            showQueueButton.Text = resources.GetString("ShowQueue") ?? "Show queue";
            retryQueueButton.Text = resources.GetString("Retry") ?? "Retry";
            showQueueButton.ToolTipText = resources.GetString("ShowQueueTooltip") ?? "Show documents waiting in the signing queue";
            retryQueueButton.ToolTipText = resources.GetString("RetryQueueTooltip") ?? "Retry processing documents in queue";
        }

        /// <summary>
        /// Records one status change for `file` as a grid row. It can be called from a worker
        /// thread or from the UI thread. For example, ADDING "a.pdf" then ADDED "a.pdf" first
        /// appends "Adding a.pdf". It then removes that row and appends "Added a.pdf" with a
        /// green-yellow time cell.
        /// </summary>
        public void AddFileToTable(String file, int status) {
            string text;
            if (dataGridView.InvokeRequired)
            {
                // Off the UI thread, each grid step is posted separately with `BeginInvoke`.
                // Posted delegates run in order on the UI thread, so the RemoveAt, Add and colour
                // steps still apply in sequence. The row values, including `DateTime.Now`, are
                // captured here on the calling thread.
                switch (status)
                {
                    case STATUS_ADDING:
                        var addingRow = new object[] { resources.GetString("Adding") + " " + file, DateTime.Now };
                        dataGridView.BeginInvoke(new Action(() =>
                        {
                            dataGridView.Rows.Add(addingRow);
                        }));
                        break;
                    case STATUS_ADDED:
                        dataGridView.BeginInvoke(new Action(() => dataGridView.Rows.RemoveAt(dataGridView.Rows.Count - 1)));
                        var addedRow = new object[] { resources.GetString("Added") + " " + file, DateTime.Now };
                        dataGridView.BeginInvoke(new Action(() =>
                        {
                            dataGridView.Rows.Add(addedRow);
                        }));
                        dataGridView.BeginInvoke(new Action(() =>
                        {
                            // The row index is computed when the delegate runs, that is, after the
                            // `Add` posted just before it. So it targets the new row.
                            dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[1].Style.BackColor = Color.GreenYellow;
                        }));
                        break;

                    case STATUS_ERROR:
                        dataGridView.BeginInvoke(new Action(() => dataGridView.Rows.RemoveAt(dataGridView.Rows.Count - 1)));
                        var errorRow = new object[] { resources.GetString("Error") + " " + file, DateTime.Now };
                        dataGridView.BeginInvoke(new Action(() =>
                        {
                            dataGridView.Rows.Add(errorRow);
                        }));
                        dataGridView.BeginInvoke(new Action(() => 
                        { 
                            dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[1].Style.BackColor = Color.Red;
                        }));
                        break;
                    case STATUS_SKIP:
                        dataGridView.BeginInvoke(new Action(() => dataGridView.Rows.RemoveAt(dataGridView.Rows.Count - 1)));
                        var skippedRow = new object[] { resources.GetString("Skipped") + " " + file, DateTime.Now };
                        dataGridView.BeginInvoke(new Action(() =>
                        {
                            dataGridView.Rows.Add(skippedRow);
                    }));
                        dataGridView.BeginInvoke(new Action(() =>
                        {
                            dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[1].Style.BackColor = Color.OrangeRed;
                        }));
                        break;
                    case STATUS_UPDATED:
                        dataGridView.BeginInvoke(new Action(() => dataGridView.Rows.RemoveAt(dataGridView.Rows.Count - 1)));
                        var updatedRow = new object[] { resources.GetString("Updated") + " " + file, DateTime.Now };
                        dataGridView.BeginInvoke(new Action(() =>
                        {
                            dataGridView.Rows.Add(updatedRow);
                        }));
                        dataGridView.BeginInvoke(new Action(() =>
                        {
                            dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[1].Style.BackColor = Color.GreenYellow;
                        }));
                        break;
                }
                // These calls are also posted, so the repaint happens after the row changes queued
                // above.
                dataGridView.BeginInvoke(new Action(() => dataGridView.Update()));
                dataGridView.BeginInvoke(new Action(() => dataGridView.Refresh()));
            }
            else
            {
                switch (status)
                {
                    case STATUS_ADDING:
                        object[] addingRow = new object[] { resources.GetString("Adding") + " " + file, DateTime.Now };
                        dataGridView.Rows.Add(addingRow);
                        break;
                    case STATUS_ADDED:
                        dataGridView.Rows.RemoveAt(dataGridView.Rows.Count - 1);
                        object[] addedRow = new object[] { resources.GetString("Added") + " " + file, DateTime.Now };
                        dataGridView.Rows.Add(addedRow);
                        dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[1].Style.BackColor = Color.GreenYellow;
                        break;
                    case STATUS_ERROR:
                        dataGridView.Rows.RemoveAt(dataGridView.Rows.Count - 1);
                        object[] errorRow = new object[] { resources.GetString("Error") + " " + file, DateTime.Now };
                        dataGridView.Rows.Add(errorRow);
                        dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[1].Style.BackColor = Color.Red;
                        break;
                    case STATUS_SKIP:
                        dataGridView.Rows.RemoveAt(dataGridView.Rows.Count - 1);
                        object[] skippedRow = new object[] { resources.GetString("Skipped") + " " + file, DateTime.Now };
                        dataGridView.Rows.Add(skippedRow);
                        dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[1].Style.BackColor = Color.OrangeRed;
                        break;
                    case STATUS_UPDATED:
                        dataGridView.Rows.RemoveAt(dataGridView.Rows.Count - 1);
                        object[] updatedRow = new object[] { resources.GetString("Updated") + " " + file, DateTime.Now };
                        dataGridView.Rows.Add(updatedRow);
                        dataGridView.Rows[dataGridView.Rows.Count - 1].Cells[1].Style.BackColor = Color.GreenYellow;
                        break;
                }
                dataGridView.Update();
                dataGridView.Refresh();
            }
            // Rebuilds the status text from the current queue size. `SetStatusLabel` marshals
            // itself to the UI thread.
            text = string.Format(resources.GetString("DocumentsInQueue"), filePaths.Count);
            SetStatusLabel(text);
        }

        /// <summary>
        /// Off the UI thread it re-enters itself through the synchronous `Invoke`, so the caller
        /// waits until the label is set. `UpdateQueueControls` then rewrites the label from
        /// `filePaths.Count`, so a different text passed in here would not remain visible.
        /// </summary>
        private void SetStatusLabel(String statusText) {
            if (statusStrip.InvokeRequired)
            {
                statusStrip.Invoke(new Action<string>(SetStatusLabel), new object[] { statusText });
            }
            else
            {
                statusLabel.Text = statusText;
                UpdateQueueControls();
            }
        }
        
        /// <summary>
        /// Refreshes the label and buttons from the queue. It posts itself asynchronously when
        /// called off the UI thread. Example: 3 queued paths while the sign manager is busy enables
        /// Show Queue but keeps Retry disabled.
        /// </summary>
        public void UpdateQueueControls() {
            if (statusStrip.InvokeRequired)
            {
                statusStrip.BeginInvoke(new MethodInvoker(UpdateQueueControls));
            }
            else
            {
                statusLabel.Text = string.Format(resources.GetString("DocumentsInQueue"), filePaths.Count);
                showQueueButton.Enabled = filePaths.Count > 0;
                retryQueueButton.Enabled = filePaths.Count > 0 && !Program.signManager.isBusy();
            }
        }

        /// <summary>
        /// An empty queue only resyncs the buttons. Otherwise the dialog gets a copy of the list,
        /// so worker changes to `filePaths` while it is open do not affect what it shows.
        /// </summary>
        private void showQueueButton_Click(object sender, EventArgs e) {
            if (filePaths.Count == 0) {
                UpdateQueueControls();
                return;
            }

            List<string> snapshot = new List<string>(filePaths);
            using (QueueForm queueForm = new QueueForm(snapshot)) {
                queueForm.ShowDialog(this);
            }

            UpdateQueueControls();
        }

        /// <summary>
        /// Needs a selected certificate, then a target folder, before signing. Each missing step
        /// shows its dialog and returns, so the user must press Retry again. The exception is the
        /// folder tree, whose OK button starts signing by itself.
        /// </summary>
        private void retryQueueButton_Click(object sender, EventArgs e) {
            if (Program.signManager.isBusy() || filePaths.Count == 0) return;

            if (!certificateSelectForm.IsCertificateSelected()) {
                certificateSelectForm.EnableLocalAccept();
                certificateSelectForm.setUsingNavigatorTree(true);
                certificateSelectForm.ShowDialog(this);
                UpdateQueueControls();
                return;
            }

            if (!Program.signManager.isTargetFolderLD()) {
                ShowNavigatorTree(sender);
                UpdateQueueControls();
                return;
            }

            // Re-establish a fresh server session before retrying uploads.
            retryQueueButton.Enabled = false;
            // A forced login comes before `sign()`. If it throws, the queue is left untouched and
            // the buttons are resynced for another attempt.
            try {
                LDAccount account = CalculateAccount();
                SessionManager session = SessionManager.GetInstance(account);
                session.ForceLogin();
                // Retried documents go through local-file mode, the same as dropped files.
                Program.mainForm.PDF = false;
                Program.signManager.sign();
            }
            catch (Exception e1) {
                log.Error(e1, "Unable to reconnect to SolviVo before retrying the signing queue");
                MessageBox.Show(this, "Unable to reconnect to SolviVo.\n\nThe documents have been left in the queue and were not processed.\n\nReason:\n" + e1.Message, "SolviVo connection error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateQueueControls();
            }
        }
        
        /// <summary>
        /// Empties the shared queue and disables both queue buttons.
        /// </summary>
        public void ClearQueue() {
            filePaths.Clear();
            UpdateQueueControls();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Logged before exit so the log separates a menu exit from other shutdowns.
            log.Info("Aplication exit normally");
            Application.Exit();
        }

        /// <summary>
        /// Queues the dropped PDFs, then checks in order: certificate, a chance to change the
        /// certificate, target folder, and a chance to change the folder. Any step that opens a
        /// dialog returns without signing, and the queued paths stay for a later drop or Retry.
        /// Every exception is logged only; the user sees no message.
        /// </summary>
        private void MainForm_DragDrop(object sender, DragEventArgs e)
        {
            bool displayWarning = false;

            try
            {
                PDF = false;
                
                // Allow local certificates when processing dropped files
                certificateSelectForm.EnableLocalAccept();
                certificateSelectForm.setUsingNavigatorTree(true);
                
                // While signing is running, dropped items are refused and nothing is added to the
                // queue.
                if (Program.signManager.isBusy()) {
                    MessageBox.Show(resources.GetString("CantAddMoreFiles"), resources.GetString("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                } else {
                    // The file drop format yields the full paths of every dropped file and folder.
                    string[] paths = (string[])e.Data.GetData(DataFormats.FileDrop);
                    for (int i = 0; i < paths.Length; ++i) {
                        string path = paths[i];
                        if (!com.solvivo.util.FileUtil.IsDirectorySimple(path)) {
                            // Dropped a single file
                            if (!path.ToLower().EndsWith(".pdf")) {
                                log.Debug("Invalid file type: {}", path);

                                // Non-PDF files are skipped. The warning appears at most once per
                                // drop, however many such files are included.
                                if (!displayWarning) {
                                    MessageBox.Show(resources.GetString("OnlyPdfDocumentsAreAllowed"), resources.GetString("Warning"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    displayWarning = true;
                                }
                            }
                            else {
                                log.Debug("Added file to queue: {}", path);
                                // No duplicate check is made, so dropping the same file twice
                                // queues it twice.
                                filePaths.Add(path);
                            }
                        } else {
                            // Dropped a folder
                            log.Debug("Looking for files into directory:  {}", path);
                            // Searches the folder and all its subfolders. Every match is queued,
                            // with no further extension check.
                            string[] files = Directory.GetFiles(path, "*.pdf", SearchOption.AllDirectories);
                            foreach(string file in files) {
                                log.Debug("Added file to queue: {}", file);
                                filePaths.Add(file);
                            }
                        }
                    }

                    // Updates the label and buttons before any dialog opens, so the new queue size
                    // shows while the user decides.
                    UpdateQueueControls();

                    // The count includes paths left from earlier drops, so this block can run even
                    // when the current drop added nothing.
                    if (filePaths.Count > 0) {
                        // Step 1: Certificate selection
                        if (!certificateSelectForm.IsCertificateSelected()) {
                            // Certificate not selected yet - show the selection dialog
                            certificateSelectForm.ShowDialog();
                            // The certificate dialog is modal here. Signing is not started after
                            // it closes.
                            return;
                        }
                        
                        // Step 2: Check if certificate change is requested
                        if (MessageBox.Show(string.Format(resources.GetString("ChangeSelectedCertificate"), Environment.NewLine + Program.signManager.CertificateName),
                            resources.GetString("ChangeCertificate"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                            // User wants to change certificate
                            certificateSelectForm.Show();
                            // Modeless `Show`, so this handler returns at once and signing waits
                            // for another drop or Retry.
                            return;
                        }
                        
                        // Step 3: Check if target directory is set
                        if (!Program.signManager.isTargetFolderLD()) {
                            // Target directory not set - show the tree form
                            ShowNavigatorTree(sender);
                            // `ShowNavigatorTree` starts signing itself on OK and clears the whole
                            // queue on cancel.
                            return;
                        }
                        
                        // Step 4: If both certificate and target directory are set, ask if user wants to change target directory
                        if (MessageBox.Show(string.Format(resources.GetString("ChangeSelectedDestination"), Environment.NewLine + Program.signManager.getDstPath()),
                            resources.GetString("ChangeDestinationPath"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                            // User wants to change target directory
                            ShowNavigatorTree(sender);
                            // Same outcome as the step above, but reached when the user chooses to
                            // change an already set folder.
                            return;
                        }
                        
                        // Step 5: If both certificate and target are set and user doesn't want to change either, start signing
                        Program.mainForm.PDF = false;
                        // Reached only when a certificate and a target folder were both already
                        // set and the user kept both.
                        Program.signManager.sign();
                    }
                }
            }
            catch (Exception e1) {
                // Drop errors are logged only, and any paths queued before the error stay in the
                // queue.
                log.Error(e1, e1.Message);
            }
        }

        /// <summary>
        /// Only file drops get the Copy effect. Other data keeps the default effect, so the drop is
        /// refused and `MainForm_DragDrop` is not raised.
        /// </summary>
        private void MainForm_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
        }

        /// <summary>
        /// Returns the live static list, not a copy, so callers' changes affect the queue directly.
        /// </summary>
        public List<String> GetFilePaths()
        {
            return filePaths;
        }

        /// <summary>
        /// Builds the menu, status strip and grid, and wires the menu, button and drag handlers.
        /// The Suspend/Resume pairs batch the layout work. Texts set here are defaults that
        /// `ApplyLocalization` later replaces.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu = new System.Windows.Forms.MenuStrip();
            this.mFileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mServerConfigurationMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mSignatureConfigurationMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mSearchMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mExitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mHelpMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.mAboutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
            this.statusSpring = new System.Windows.Forms.ToolStripStatusLabel();
            this.showQueueButton = new System.Windows.Forms.ToolStripButton();
            this.retryQueueButton = new System.Windows.Forms.ToolStripButton();
            this.dataGridView = new System.Windows.Forms.DataGridView();
            this.mainMenu.SuspendLayout();
            this.statusStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
            this.SuspendLayout();
            //
            // mainMenu
            //
            this.mainMenu.ImageScalingSize = new System.Drawing.Size(22, 22);
            this.mainMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mFileMenuItem,
            this.mHelpMenuItem});
            this.mainMenu.Location = new System.Drawing.Point(0, 0);
            this.mainMenu.Name = "mainMenu";
            this.mainMenu.Size = new System.Drawing.Size(565, 28);
            this.mainMenu.TabIndex = 0;
            this.mainMenu.Text = "menuStrip1";
            //
            // mFileMenuItem
            //
            this.mFileMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mServerConfigurationMenuItem,
            this.mSignatureConfigurationMenuItem,
            this.mSearchMenuItem,
            this.mExitMenuItem});
            this.mFileMenuItem.Name = "mFileMenuItem";
            this.mFileMenuItem.Size = new System.Drawing.Size(46, 24);
            this.mFileMenuItem.Text = "File";
            //
            // mServerConfigurationMenuItem
            //
            this.mServerConfigurationMenuItem.Name = "mServerConfigurationMenuItem";
            this.mServerConfigurationMenuItem.Size = new System.Drawing.Size(224, 26);
            this.mServerConfigurationMenuItem.Text = "Server configuration";
            this.mServerConfigurationMenuItem.Click += new System.EventHandler(this.mServerConfigurationMenuItem_Click);
            //
            // mSignatureConfigurationMenuItem
            //
            this.mSignatureConfigurationMenuItem.Name = "mSignatureConfigurationMenuItem";
            this.mSignatureConfigurationMenuItem.Size = new System.Drawing.Size(224, 26);
            this.mSignatureConfigurationMenuItem.Text = "Signature configuration";
            this.mSignatureConfigurationMenuItem.Click += new System.EventHandler(this.mSignatureConfigurationMenuItem_Click);
            //
            // mSearchMenuItem
            //
            this.mSearchMenuItem.Name = "mSearchMenuItem";
            this.mSearchMenuItem.Size = new System.Drawing.Size(224, 26);
            this.mSearchMenuItem.Text = "Search";
            this.mSearchMenuItem.Click += new System.EventHandler(this.searchToolStripMenuItem_Click);
            //
            // mExitMenuItem
            //
            this.mExitMenuItem.Name = "mExitMenuItem";
            this.mExitMenuItem.Size = new System.Drawing.Size(224, 26);
            this.mExitMenuItem.Text = "Exit";
            this.mExitMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            //
            // mHelpMenuItem
            //
            this.mHelpMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mAboutMenuItem});
            this.mHelpMenuItem.Name = "mHelpMenuItem";
            this.mHelpMenuItem.Size = new System.Drawing.Size(55, 24);
            this.mHelpMenuItem.Text = "Help";
            //
            // mAboutMenuItem
            //
            this.mAboutMenuItem.Name = "mAboutMenuItem";
            this.mAboutMenuItem.Size = new System.Drawing.Size(374, 26);
            this.mAboutMenuItem.Text = "About SolviVo Digital Signature Client";
            this.mAboutMenuItem.Click += new System.EventHandler(this.mAboutMenuItem_Click);
            //
            // statusStrip
            //
            this.statusStrip.ImageScalingSize = new System.Drawing.Size(22, 22);
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.statusLabel,
            this.statusSpring,
            this.showQueueButton,
            this.retryQueueButton});
            this.statusStrip.Location = new System.Drawing.Point(0, 296);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Padding = new System.Windows.Forms.Padding(1, 0, 19, 0);
            this.statusStrip.Size = new System.Drawing.Size(565, 26);
            this.statusStrip.TabIndex = 2;
            //
            // statusLabel
            //
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(49, 20);
            this.statusLabel.Text = "Status";
            //
            // statusSpring
            //
            this.statusSpring.Name = "statusSpring";
            this.statusSpring.Size = new System.Drawing.Size(412, 20);
            this.statusSpring.Spring = true;
            //
            // showQueueButton
            //
            this.showQueueButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.showQueueButton.Enabled = false;
            this.showQueueButton.Name = "showQueueButton";
            this.showQueueButton.Size = new System.Drawing.Size(87, 24);
            this.showQueueButton.Text = "Show Queue";
            this.showQueueButton.ToolTipText = "Show documents waiting in the signing queue";
            this.showQueueButton.Click += new System.EventHandler(this.showQueueButton_Click);
            //
            // retryQueueButton
            //
            this.retryQueueButton.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.retryQueueButton.Enabled = false;
            this.retryQueueButton.Name = "retryQueueButton";
            this.retryQueueButton.Size = new System.Drawing.Size(47, 24);
            this.retryQueueButton.Text = "Retry";
            this.retryQueueButton.ToolTipText = "Retry processing documents in queue";
            this.retryQueueButton.Click += new System.EventHandler(this.retryQueueButton_Click);

            //
            // dataGridView
            //
            this.dataGridView.AllowUserToAddRows = false;
            this.dataGridView.AllowUserToDeleteRows = false;
            this.dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView.Location = new System.Drawing.Point(0, 28);
            this.dataGridView.Margin = new System.Windows.Forms.Padding(4);
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.ReadOnly = true;
            this.dataGridView.RowHeadersVisible = false;
            this.dataGridView.RowHeadersWidth = 51;
            this.dataGridView.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dataGridView.Size = new System.Drawing.Size(565, 268);
            this.dataGridView.TabIndex = 1;
            //
            // MainForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(565, 322);
            this.Controls.Add(this.dataGridView);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.mainMenu);
            this.MainMenuStrip = this.mainMenu;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.DragDrop += new System.Windows.Forms.DragEventHandler(this.MainForm_DragDrop);
            this.DragEnter += new System.Windows.Forms.DragEventHandler(this.MainForm_DragEnter);
            this.mainMenu.ResumeLayout(false);
            this.mainMenu.PerformLayout();
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// A new modeless About box is created on each click.
        /// </summary>
        private void mAboutMenuItem_Click(object sender, EventArgs e)
        {
            LDAboutBox aboutBox = new LDAboutBox();

            aboutBox.Show();
        }
      
        /// <summary>
        /// Reads the account from the config singleton on every call. The tree and explorer forms
        /// keep the account they were built with.
        /// </summary>
        private LDAccount CalculateAccount() {
            DSCConfigXML config = DSCConfigXML.Instance;

            return config.getAccount();
        }

        /// <summary>
        /// Cached folder tree. It is null until the first `GetTreeForm` and reset to null by
        /// `Reload`.
        /// </summary>
        TreeForm treeForm;
        /// <summary>
        /// Cached result of the server feature check. `featureCheckPerformed` becomes true only
        /// after a query completes without an exception.
        /// </summary>
        bool featureCheckPerformed = false;
        bool featureEnabled = false;


        /// <summary>
        /// Builds and starts the tree form once, labelling its OK button with the "Sign" resource.
        /// Later calls reuse it until `Reload` disposes it.
        /// </summary>
        private TreeForm GetTreeForm() {
            if (treeForm == null) {
                LDAccount account = CalculateAccount();
                // Treeform to select folders
                treeForm = new TreeForm(account);
                treeForm.startUp();
                treeForm.SetOKButtonText(resources.GetString("Sign"));
            }
            return treeForm;
        }

        /// <summary>
        /// Cached search dialog. `Reload` does not clear it, so it keeps its first account for the
        /// life of this form.
        /// </summary>
        ExplorerForm explorerForm;

        /// <summary>
        /// Builds the explorer once, filtered to `.pdf`, and runs its `startUp` only on that first
        /// build.
        /// </summary>
        private ExplorerForm GetExplorerForm() {
            if (explorerForm == null) {
                LDAccount account = CalculateAccount();

                explorerForm = new ExplorerForm(account);
                explorerForm.FilterExtensions = ".pdf";
                explorerForm.startUp();
            }
            return explorerForm;
        }

        /// <summary>
        /// Does nothing if the feature check fails. OK stores the chosen folder as the target and
        /// starts signing, while cancel empties the whole queue. Exceptions are logged and not
        /// shown.
        /// </summary>
        public void ShowNavigatorTree(object sender) {
            try {
                if (!CheckFeatureEnabled()) return;
                TreeForm treeForm = GetTreeForm();
                if (treeForm.ShowDialog() == DialogResult.OK) {
                    LDFolder selectionFolderForSave = treeForm.SelectionFolderForSave;
                    Program.signManager.setTargetFolderLD(selectionFolderForSave);
                    Program.signManager.sign();
                } else
                    // User cancelled folder selection - clear the queue completely
                    ClearQueue(); 
            } catch (Exception e) {
                log.Error(e, "treeForm");
            }

        }

        /// <summary>
        /// Downloads the documents picked in the explorer to temp files, queues them, and maps each
        /// one to its remote ID in `docsDict`. The certificate dialog accepts only remote
        /// certificates on this path. Signing then starts with `PDF` set to true.
        /// </summary>
        private void searchToolStripMenuItem_Click(object sender, EventArgs e) {
            try {

                ExplorerForm explorerForm = GetExplorerForm();
                explorerForm.Text = resources.GetString("Search");
                explorerForm.TopMost = true;
                // Continues only on OK with a non-empty selection. Otherwise the handler ends
                // without changes.
                if (explorerForm.ShowDialog() == DialogResult.OK && explorerForm.SelectionForOpen != null && explorerForm.SelectionForOpen.Length != 0) {
                    // Set using navigator tree to false since user selected document from explorer
                    certificateSelectForm.setUsingNavigatorTree(false);
                    
                    // Check if certificate is selected, and if not - show certificate selection dialog
                    if (!Program.signManager.isCertificate()) {
                        certificateSelectForm.EnableRemoteAccept(); // Remote certificates only when using explorer
                        certificateSelectForm.ShowDialog();
                    }
                    else if (MessageBox.Show(string.Format(resources.GetString("ChangeSelectedCertificate"), Environment.NewLine + Program.signManager.CertificateName),
                        resources.GetString("ChangeCertificate"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) {
                        certificateSelectForm.EnableRemoteAccept(); // Remote certificates only when using explorer
                        certificateSelectForm.ShowDialog(); // gets a certificate first
                    }

                    // Remote metadata for each selected document, used below for its folder, name
                    // and ID.
                    List<WSDocument> selectedDocsInfo = explorerForm.SelectedDocuments;
                    
                    // Holds only this batch, so entries from an earlier search are discarded.
                    docsDict.Clear();
                    foreach (WSDocument docInfo in selectedDocsInfo) {
                        // Each iteration sets the target to that document's folder. After the
                        // loop, the last document's folder is the one left set.
                        LDFolder folder = new LDFolder();
                        folder.ID = docInfo.folderId;
                        Program.signManager.setTargetFolderLD(folder);

                        try {
                            // Create a temp file for signing
                            string fileName = Path.GetFileName(docInfo.fileName);

                            // Prefixes the current tick count to keep names apart. Example: ticks
                            // 123 and "report.pdf" give "123_report.pdf".
                            string tempFileName = string.Format("{0}_{1}{2}",
                                DateTime.Now.Ticks,
                                Path.GetFileNameWithoutExtension(fileName),
                                Path.GetExtension(fileName));

                            // If GetTempFilePath shortens the name, the file on disk no longer
                            // matches tempFileName, which is still used as the docsDict key.
                            string fullPath = GetTempFilePath(tempFileName);

                            // If the download throws, the file is not added to the queue.
                            using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.ReadWrite)) {
                                // Writes the remote content straight into the temp file stream,
                                // which is closed before the path is queued.
                                Program.documentLogic.GetDocumentContent(docInfo.id, fs, false);
                            }

                            // A path enters the queue only after its download finished without an
                            // exception.
                            filePaths.Add(fullPath);

                            log.Debug("path: {}, ID: {}", fullPath, docInfo.id);

                            LDDocument doc = new LDDocument();
                            doc.ID = docInfo.id;
                            doc.FileName = docInfo.fileName;

                            // Lookups through `GetDocsDict` by this temp name return the remote ID
                            // and the original file name.
                            docsDict.Add(tempFileName, doc);
                        }
                        catch (Exception ex) {
                            // A failed document gets its own error box and log entry, and the loop
                            // moves on to the next document.
                            MessageBox.Show(
                                string.Format(resources.GetString("UnableDownloadDocument") ?? "Unable to download document file: {0}", docInfo.fileName),
                                resources.GetString("Error") ?? "Error",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                            
                            log.Error(ex, "Unable to download document file: " + docInfo.fileName);
                        }
                    }

                    // Tests the size of the selection, not the number of successful downloads. So
                    // `sign()` runs even if every download failed.
                    if (selectedDocsInfo != null && selectedDocsInfo.Count > 0)
                    {
                        Program.mainForm.PDF = true;
                        Program.signManager.sign();
                    }
                }
            }
            catch (Exception e1) {
                log.Error(e1, "explorer");
            }
        }
        
        /// <summary>
        /// Queries the server once and caches a positive or negative answer. If the query throws,
        /// an error box is shown and the check is retried on the next call. The warning appears on
        /// every call while the feature is off. Example: a first call that throws shows the error,
        /// then the warning, and returns false.
        /// </summary>
        private bool CheckFeatureEnabled() {
            if (!featureCheckPerformed) {
                try {
                    bool enabled = Program.documentLogic.isFeatureEnabled("Feature_100");
                    featureCheckPerformed = true;
                    if (enabled) featureEnabled = true;
                }
                catch (Exception ex) {
                    log.Error(ex, "Error in CheckFeatureEnabled");
                    MessageBoxHandler.ShowError(resources.GetString("error_connectingtoserver") + System.Environment.NewLine + "Error: " + ex.Message);
                }
            }

            if (!featureEnabled) {
                MessageBoxHandler.ShowWarn(MessageBoxButtons.OK, resources.GetString("feature_dsc_not_enabled"));
            }
            return featureEnabled;
        }

		public void SignButtonAccepted(string docPath, string docUuid) {
		}

		/// <summary>
		/// Accepting the server settings with OK triggers `Program.reload()`. Cancel changes
		/// nothing here.
		/// </summary>
		private void mServerConfigurationMenuItem_Click(object sender, EventArgs e)
		{
			DialogResult dr = TheServerConfigurationForm.ShowDialog(this);
			if (dr == DialogResult.OK)
				Program.reload();
		}

		/// <summary>
		/// Modal dialog whose result is not used here.
		/// </summary>
		private void mSignatureConfigurationMenuItem_Click(object sender, EventArgs e)
		{
			TheSignatureConfigurationForm.ShowDialog(this);
		}

        /// <summary>
        /// Rebuilds the dialog if it was never created or has been disposed, so it can be shown
        /// again after closing.
        /// </summary>
        public ServerConfigurationForm TheServerConfigurationForm
		{
			get
			{ 
				if (serverConfigForm == null || serverConfigForm.IsDisposed)
					serverConfigForm = new ServerConfigurationForm();
				return serverConfigForm;
			}
		}

		/// <summary>
		/// Same lazy rebuild as the server configuration dialog.
		/// </summary>
		public SignatureConfigurationForm TheSignatureConfigurationForm
		{
			get
			{
                if (signatureConfigForm == null || signatureConfigForm.IsDisposed)
                    signatureConfigForm = new SignatureConfigurationForm();
                return signatureConfigForm;
			}
		}

		/// <summary>
		/// Returns the live static map, not a copy.
		/// </summary>
		internal Dictionary<string, LDDocument> GetDocsDict()
		{
			return docsDict;
		}

        /// <summary>
        /// Joins the temp folder and `fileName`. If the result is longer than 248 characters, the
        /// base name is cut so the full path is exactly 248. Example: a 100-character folder and
        /// ".pdf" give 248 − 101 − 4 = 143 base characters, and 100 + 1 + 143 + 4 = 248.
        /// </summary>
        private string GetTempFilePath(string fileName) {
            string temp = Path.Combine(GetTempDirPath(), fileName);
            if (temp.Length > 248) {
                /**
                 * Make the fileName shorter
                 */
                string tempDir = GetTempDirPath();
                string baseName = Path.GetFileNameWithoutExtension(fileName);
                // `FileInfo` is used here only to read the extension of the bare name, including
                // its leading dot.
                FileInfo fileInfo = new FileInfo(fileName);

                string extension = fileInfo.Extension;

                int shortFileLength = 248 - (tempDir.Length + 1) - extension.Length;
                fileName = baseName.Substring(0, shortFileLength) + extension;
                temp = Path.Combine(tempDir, fileName);
            }
            return temp;
        }

        /// <summary>
        /// Full path of the temp folder, computed on the first `GetTempDirPath` call and then
        /// reused.
        /// </summary>
        string tempDirPath;

        /// <summary>
        /// Resolves a folder under the user's temp path once. It checks existence on every call and
        /// recreates the folder if it was deleted, so callers can write into it at once.
        /// </summary>
        public string GetTempDirPath() {
            if (tempDirPath == null) {
                string tempFolder = Path.Combine(Path.GetTempPath(), "LDDigitalSignatureClient");
                DirectoryInfo temp = new DirectoryInfo(tempFolder);
                tempDirPath = temp.FullName;
            }

            DirectoryInfo tempDir = new DirectoryInfo(tempDirPath);
            if (!tempDir.Exists) {
                tempDir.Create();
            }

            return tempDirPath;
        }

    }
}
