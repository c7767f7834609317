/*
 * Every showing loads the fields from the DSCConfigXML singleton, and both Test and OK run
 * ValidateInput first. Test builds an LDAccount from the trimmed fields and forces a login through
 * SessionManager without saving anything. OK copies that same account into the singleton and saves
 * it.
 */
using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using LDOfficeCore.bean;
using LDOfficeCore.logic;
using ValreVik.config;

namespace com.solvivo.gui.form
{
    /// <summary>
    /// Edits the server URL, API key and language held by DSCConfigXML. OK saves config.xml and
    /// returns OK; Cancel leaves the settings as they were.
    /// </summary>
    public class ServerConfigurationForm : Form
    {
        private Label labelHost;
        private Label labelApiKey;
        private Label labelLanguage;
        private TextBox textBoxHost;
        private TextBox textBoxApiKey;
        private TextBox textBoxLanguage;
        private Button buttonTest;
        private Button buttonOK;
        private Button buttonCancel;
        private readonly ResourceManager resources;

        public ServerConfigurationForm()
        {
            resources = new ResourceManager(typeof(ValreVik.resources.application));
            InitializeComponent();
            Text = resources.GetString("Configuration");
            labelHost.Text = resources.GetString("Host") + ":";
            labelApiKey.Text = "API key:";
            labelLanguage.Text = resources.GetString("Language") + ":";
            buttonTest.Text = resources.GetString("Test");
            buttonCancel.Text = resources.GetString("Cancel");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Each opening starts from the saved settings, so a cancelled edit leaves no trace.
            DSCConfigXML config = DSCConfigXML.Instance;
            textBoxHost.Text = config.Uri;
            textBoxApiKey.Text = config.ApiKey;
            textBoxLanguage.Text = config.Language;
        }

        /// <summary>
        /// Shows the resource message for the first invalid field and returns false.
        /// </summary>
        private bool ValidateInput()
        {
            string message = null;
            Uri uri;
            if (string.IsNullOrWhiteSpace(textBoxHost.Text))
                message = resources.GetString("mustEnterConnectionUrl");
            else if (!Uri.TryCreate(textBoxHost.Text.Trim(), UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                message = resources.GetString("invalidConnectionUrl");
            else if (string.IsNullOrWhiteSpace(textBoxApiKey.Text))
                message = resources.GetString("FieldCantBeEmpty");
            if (message == null) return true;
            MessageBox.Show(this, message, resources.GetString("invalidInput"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        private LDAccount EnteredAccount()
        {
            // Every field is trimmed, so the tested and saved values carry no surrounding spaces,
            // matching the trimmed host that validation accepted.
            return new LDAccount(textBoxHost.Text.Trim(), textBoxApiKey.Text.Trim(), textBoxLanguage.Text.Trim());
        }

        private void buttonTest_Click(object sender, EventArgs e)
        {
            if (!ValidateInput()) return;
            try
            {
                // Logs in with the entered, unsaved values. Any exception is shown with its
                // message instead of propagating.
                SessionManager.GetInstance(EnteredAccount()).ForceLogin();
                MessageBox.Show(this, resources.GetString("ConnectionEstablished"), resources.GetString("Test"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, resources.GetString("ConnectionTestFailed") + Environment.NewLine + ex.Message, resources.GetString("Test"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (!ValidateInput())
            {
                // Keeps the dialog open, since only a DialogResult other than None closes a modal
                // form.
                DialogResult = DialogResult.None;
                return;
            }
            LDAccount account = EnteredAccount();
            DSCConfigXML config = DSCConfigXML.Instance;
            // The singleton's fields are assigned before Save, so they hold the new values even if
            // saving throws.
            config.Uri = account.Url;
            config.ApiKey = account.ApiKey;
            config.Language = account.Language;
            config.Save();
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.labelHost = new Label();
            this.labelApiKey = new Label();
            this.labelLanguage = new Label();
            this.textBoxHost = new TextBox();
            this.textBoxApiKey = new TextBox();
            this.textBoxLanguage = new TextBox();
            this.buttonTest = new Button();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();

            this.labelHost.Location = new Point(12, 15);
            this.labelHost.Size = new Size(90, 20);
            this.textBoxHost.Location = new Point(105, 12);
            this.textBoxHost.Size = new Size(300, 20);
            this.textBoxHost.Name = "textBoxHost";

            this.labelApiKey.Location = new Point(12, 45);
            this.labelApiKey.Size = new Size(90, 20);
            this.textBoxApiKey.Location = new Point(105, 42);
            this.textBoxApiKey.Size = new Size(300, 20);
            this.textBoxApiKey.Name = "textBoxApiKey";
            this.textBoxApiKey.UseSystemPasswordChar = true;

            this.labelLanguage.Location = new Point(12, 75);
            this.labelLanguage.Size = new Size(90, 20);
            this.textBoxLanguage.Location = new Point(105, 72);
            this.textBoxLanguage.Size = new Size(60, 20);
            this.textBoxLanguage.Name = "textBoxLanguage";

            this.buttonTest.Location = new Point(12, 110);
            this.buttonTest.Size = new Size(85, 26);
            this.buttonTest.Name = "buttonTest";
            this.buttonTest.Click += new EventHandler(this.buttonTest_Click);

            this.buttonOK.Location = new Point(229, 110);
            this.buttonOK.Size = new Size(85, 26);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);

            this.buttonCancel.Location = new Point(320, 110);
            this.buttonCancel.Size = new Size(85, 26);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.DialogResult = DialogResult.Cancel;

            this.ClientSize = new Size(420, 150);
            this.Controls.AddRange(new Control[] { labelHost, textBoxHost, labelApiKey, textBoxApiKey, labelLanguage, textBoxLanguage, buttonTest, buttonOK, buttonCancel });
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ServerConfigurationForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }
    }
}
