// Stand-in for the maker's LDOfficeCore client library: its message boxes, About window and the
// windows that browse the document server's folders and documents.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LDOfficeCore.bean;
using LDOfficeCore.Document;
using LDOfficeCore.logic;

namespace LDOfficeCore.form
{
    public static class MessageBoxHandler
    {
        public static void ShowError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static DialogResult ShowWarn(MessageBoxButtons buttons, string message)
        {
            return MessageBox.Show(message, "Warning", buttons, MessageBoxIcon.Warning);
        }
    }

    public class LDAboutBox : Form
    {
        public LDAboutBox()
        {
            Text = "About " + Application.ProductName;
            ClientSize = new Size(360, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            Label label = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                Text = Application.ProductName + Environment.NewLine + "Version " + Application.ProductVersion };
            Button ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            ok.Click += delegate { Close(); };
            Controls.Add(label);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }

    /// <summary>Shared layout: a folder tree over OK and Cancel.</summary>
    public class FolderBrowserBase : Form
    {
        protected readonly TreeView tree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        protected readonly Button okButton = new Button { Text = "OK" };
        protected readonly Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        protected readonly FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };
        internal ServerClient client;

        protected FolderBrowserBase(LDAccount account)
        {
            client = new ServerClient(account);
            ClientSize = new Size(420, 380);
            StartPosition = FormStartPosition.CenterParent;
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            Controls.Add(tree);
            Controls.Add(buttons);
            CancelButton = cancelButton;
        }

        /// <summary>Loads the folder tree; a server error is shown and leaves the tree empty.</summary>
        protected void LoadFolders()
        {
            tree.Nodes.Clear();
            List<LDFolder> folders;
            try
            {
                folders = client.Folders();
            }
            catch (Exception ex)
            {
                MessageBoxHandler.ShowError("Unable to load the folders from the server." + Environment.NewLine + ex.Message);
                return;
            }
            Dictionary<string, TreeNode> byPath = new Dictionary<string, TreeNode>();
            foreach (LDFolder folder in folders.OrderBy(f => f.Path.Length))
            {
                int cut = folder.Path.TrimEnd('/').LastIndexOf('/');
                string parent = cut <= 0 ? "/" : folder.Path.Substring(0, cut);
                TreeNode node = new TreeNode(folder.Path == "/" ? "/" : folder.Path.Substring(cut + 1)) { Tag = folder };
                if (folder.Path != "/" && byPath.TryGetValue(parent, out TreeNode parentNode)) parentNode.Nodes.Add(node);
                else tree.Nodes.Add(node);
                byPath[folder.Path] = node;
            }
            tree.ExpandAll();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (tree.Nodes.Count == 0) LoadFolders();
        }
    }

    /// <summary>Picks the folder where the signed documents are stored.</summary>
    public class TreeForm : FolderBrowserBase
    {
        public TreeForm(LDAccount account) : base(account)
        {
            Text = "Destination folder";
            okButton.Click += delegate
            {
                if (tree.SelectedNode == null) return;
                SelectionFolderForSave = (LDFolder)tree.SelectedNode.Tag;
                DialogResult = DialogResult.OK;
            };
        }

        public LDFolder SelectionFolderForSave { get; private set; }

        public void startUp()
        {
            LoadFolders();
        }

        public void SetOKButtonText(string text)
        {
            okButton.Text = text;
        }
    }

    /// <summary>Browses the folders or searches by file name, and picks documents to open.</summary>
    public class ExplorerForm : FolderBrowserBase
    {
        private readonly ListView documents = new ListView { Dock = DockStyle.Right, Width = 260, View = View.List, MultiSelect = true, HideSelection = false };
        private readonly TextBox searchBox = new TextBox { Width = 200 };
        private readonly Button searchButton = new Button { Text = "Search" };

        public ExplorerForm(LDAccount account) : base(account)
        {
            ClientSize = new Size(680, 420);
            FlowLayoutPanel searchPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            searchPanel.Controls.Add(searchBox);
            searchPanel.Controls.Add(searchButton);
            Controls.Add(documents);
            Controls.Add(searchPanel);
            tree.AfterSelect += delegate { ShowDocuments(ServerClient.Query("folder", ((LDFolder)tree.SelectedNode.Tag).ID)); };
            searchButton.Click += delegate { ShowDocuments(ServerClient.Query("search", searchBox.Text)); };
            okButton.Click += delegate
            {
                SelectedDocuments = documents.SelectedItems.Cast<ListViewItem>().Select(item => (WSDocument)item.Tag).ToList();
                SelectionForOpen = SelectedDocuments.Select(doc => new LDDocument { ID = doc.id, FileName = doc.fileName }).ToArray();
                DialogResult = DialogResult.OK;
            };
        }

        public string FilterExtensions { get; set; }

        public LDDocument[] SelectionForOpen { get; private set; }

        public List<WSDocument> SelectedDocuments { get; private set; } = new List<WSDocument>();

        public void startUp()
        {
            LoadFolders();
        }

        protected override void OnShown(EventArgs e)
        {
            SelectionForOpen = null;
            SelectedDocuments = new List<WSDocument>();
            base.OnShown(e);
        }

        /// <summary>Lists the documents the query finds whose names end with the filter.</summary>
        private void ShowDocuments(string query)
        {
            documents.Items.Clear();
            try
            {
                foreach (WSDocument doc in client.Documents(query))
                {
                    if (string.IsNullOrEmpty(FilterExtensions) || doc.fileName.EndsWith(FilterExtensions, StringComparison.OrdinalIgnoreCase))
                        documents.Items.Add(new ListViewItem(doc.fileName) { Tag = doc });
                }
            }
            catch (Exception ex)
            {
                MessageBoxHandler.ShowError("Unable to list the documents." + Environment.NewLine + ex.Message);
            }
        }
    }
}
