/*
 * A modal Windows Forms dialog that edits the stored signature settings on three tabs: visible
 * signature placement, the image drawn into the signature, and the PKCS#11 library. The dialog
 * reads those settings from the DSCConfigXML singleton when it is built and writes them back when
 * Save is pressed. Change handlers call the UpdateSignatureControls, UpdateAppearanceControls and
 * UpdatePkcs11Controls methods, which enable or disable the controls that depend on other choices.
 * A custom image picked by browsing is held in pendingCustomImageSource until saving copies it
 * into a folder under the config path. Save and Test both run ValidateSignatureSettings first, and
 * Pkcs11ProviderDetector does the detection, loading tests and provider listing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using ValreVik.config;
using com.solvivo.signature;

namespace com.solvivo.gui.form
{
    public class SignatureConfigurationForm : Form
    {
        private CheckBox checkBoxPreview;
        private CheckBox checkBoxShowSignature;
        private ComboBox comboBoxPage;
        private TextBox textBoxExprX;
        private TextBox textBoxExprY;
        private NumericUpDown numericWidth;
        private NumericUpDown numericHeight;
        private TextBox textBoxReason;
        private TextBox textBoxLocation;
        private CheckBox checkBoxAddImage;
        private ComboBox comboBoxImageType;
        private PictureBox pictureBoxImagePreview;
        private Label labelImageStatus;
        private TextBox textBoxCustomImage;
        private Button buttonBrowseImage;
        private NumericUpDown numericOpacity;
        private NumericUpDown numericScale;
        private Button buttonSave;
        private Button buttonTest;
        private Button buttonClose;
        private TableLayoutPanel mainLayout;
        private TabControl tabControl;
        private TabPage tabPageSignature;
        private TabPage tabPageAppearance;
        private TabPage tabPagePkcs11;
        private RadioButton radioPkcs11Automatic;
        private RadioButton radioPkcs11Custom;
        private TextBox textBoxPkcs11Path;
        private Button buttonBrowsePkcs11;
        private Button buttonDetectPkcs11;
        private Button buttonShowDetectedProviders;
        private Label labelPkcs11Path;
        private Label labelPkcs11Status;
        private Label labelPkcs11Info;
        private TableLayoutPanel signatureLayout;
        private TableLayoutPanel appearanceLayout;
        private FlowLayoutPanel buttonsPanel;
        private Label labelPage;
        private Label labelExprX;
        private Label labelExprY;
        private Label labelWidth;
        private Label labelHeight;
        private Label labelReason;
        private Label labelLocation;
        private Label labelImageType;
        private Label labelImagePreview;
        private Label labelCustomImage;
        private Label labelOpacity;
        private Label labelScale;
        /// <summary>
        /// Container that Dispose releases together with the preview image.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Shared lookup for every user-visible string. Each lookup falls back to an English
        /// literal through ?? when the resource is missing.
        /// </summary>
        private readonly ResourceManager resources;
        /// <summary>
        /// Full path of an image chosen with the browse button that has not been copied into the
        /// managed folder yet. An empty value means the path in textBoxCustomImage applies, which
        /// is the managed copy after a save.
        /// </summary>
        private string pendingCustomImageSource = string.Empty;

        /// <summary>
        /// The call order matters. ApplyLocalization clears and refills both combo boxes, and that
        /// drops any selection, so the saved settings must be loaded after it or the page and image
        /// type selections would be lost.
        /// </summary>
        public SignatureConfigurationForm()
        {
            resources = new ResourceManager(typeof(ValreVik.resources.application));
            InitializeComponent();
            ApplyLocalization();
            UpdateInterfaceWithSavedSettings();
        }

        /// <summary>
        /// Replaces the designer's English texts with resource strings. The combo boxes are rebuilt
        /// in the designer's order because their indices carry meaning elsewhere.
        /// </summary>
        private void ApplyLocalization()
        {
            Text = resources.GetString("SignatureConfiguration") ?? "Signature configuration";
            tabPageSignature.Text = resources.GetString("Signature") ?? "Signature";
            tabPageAppearance.Text = resources.GetString("Appearance") ?? "Appearance";

            checkBoxPreview.Text = resources.GetString("ShowDocumentPreview") ?? "Show document preview";
            checkBoxShowSignature.Text = resources.GetString("ShowSignature") ?? "Show signature";
            labelPage.Text = (resources.GetString("Page") ?? "Page") + ":";
            labelExprX.Text = (resources.GetString("ExprX") ?? "Expr. X") + ":";
            labelExprY.Text = (resources.GetString("ExprY") ?? "Expr. Y") + ":";
            labelWidth.Text = (resources.GetString("Width") ?? "Width") + ":";
            labelHeight.Text = (resources.GetString("Height") ?? "Height") + ":";
            labelReason.Text = (resources.GetString("Reason") ?? "Reason") + ":";
            labelLocation.Text = (resources.GetString("Location") ?? "Location") + ":";
            // The order First, Last, All pages, Dynamic gives indices 0 to 3. SelectPage,
            // SaveSettings, UpdateSignatureControls and ValidateSignatureSettings all rely on
            // these indices, so the entries must not be reordered.
            comboBoxPage.Items.Clear();
            comboBoxPage.Items.AddRange(new object[]
            {
                resources.GetString("First") ?? "First",
                resources.GetString("Last") ?? "Last",
                resources.GetString("AllPages") ?? "All pages",
                resources.GetString("Dynamic") ?? "Dynamic"
            });

            checkBoxAddImage.Text = resources.GetString("AddImageToSignature") ?? "Add image to signature";
            labelImageType.Text = (resources.GetString("ImageType") ?? "Image type") + ":";
            labelImagePreview.Text = (resources.GetString("SelectedImage") ?? "Selected image") + ":";
            labelCustomImage.Text = (resources.GetString("CustomImage") ?? "Custom image") + ":";
            labelOpacity.Text = (resources.GetString("Opacity") ?? "Opacity") + ":";
            labelScale.Text = (resources.GetString("Scale") ?? "Scale") + ":";
            buttonBrowseImage.Text = resources.GetString("SelectImage") ?? "Select image...";
            // The order Logo, Sealing wax, Custom image gives indices 0 to 2. These match the
            // values from GetSelectedImageTypeValue and the check in IsCustomImageSelected.
            comboBoxImageType.Items.Clear();
            comboBoxImageType.Items.AddRange(new object[]
            {
                resources.GetString("Logo") ?? "Logo",
                resources.GetString("SealingWax") ?? "Sealing wax",
                resources.GetString("CustomImage") ?? "Custom image"
            });

            radioPkcs11Automatic.Text = resources.GetString("DetectMiddlewareAutomatically") ?? "Detect middleware automatically";
            radioPkcs11Custom.Text = resources.GetString("UseCustomPkcs11Library") ?? "Use a custom PKCS#11 library";
            labelPkcs11Path.Text = (resources.GetString("Pkcs11Library") ?? "PKCS#11 library") + ":";
            buttonBrowsePkcs11.Text = resources.GetString("Browse") ?? "Browse...";
            buttonDetectPkcs11.Text = resources.GetString("DetectAgain") ?? "Detect again";
            buttonShowDetectedProviders.Text = resources.GetString("ShowDetectedProviders") ?? "Show detected providers...";
            // Starting status only. When automatic mode is stored, DetectPkcs11 overwrites it
            // while the settings load.
            labelPkcs11Status.Text = resources.GetString("NoMiddlewareDetectedYet") ?? "No middleware detected yet.";
            // The info label keeps its designer text when no resource exists, unlike the other
            // labels, which have their own literal fallbacks.
            labelPkcs11Info.Text = resources.GetString("Pkcs11AutoDetectionInfo") ?? labelPkcs11Info.Text;

            buttonSave.Text = resources.GetString("Save") ?? "Save";
            buttonTest.Text = resources.GetString("Test") ?? "Test";
            buttonClose.Text = resources.GetString("Close") ?? "Close";
        }

        /// <summary>
        /// All change handlers are already wired at this point, so setting Checked or SelectedIndex
        /// here can run them. Those handlers read controls that may not be loaded yet, which is why
        /// the three Update calls are repeated at the end.
        /// </summary>
        private void UpdateInterfaceWithSavedSettings()
        {
            DSCConfigXML config = DSCConfigXML.Instance;
            checkBoxPreview.Checked = config.ShowDocumentPreview;
            checkBoxShowSignature.Checked = config.ShowSignature;
            // Selects from the stored page string, so stored values in any letter case still
            // select the right entry.
            SelectPage(config.SignaturePage);
            textBoxExprX.Text = config.SignatureExprX;
            textBoxExprY.Text = config.SignatureExprY;
            // A NumericUpDown throws when Value is outside its Minimum and Maximum, so stored
            // values are clamped first. A stored width of 2500 becomes 2000, the control maximum.
            numericWidth.Value = ClampDecimal(config.SignatureWidth, numericWidth.Minimum, numericWidth.Maximum);
            numericHeight.Value = ClampDecimal(config.SignatureHeight, numericHeight.Minimum, numericHeight.Maximum);
            textBoxReason.Text = config.SignatureReason;
            textBoxLocation.Text = config.SignatureLocation;
            checkBoxAddImage.Checked = config.AddWatermarkToSignature;
            SelectImageType(config.SignatureImageType);
            textBoxCustomImage.Text = config.CustomSignatureImage;
            // Opacity and scale have no Minimum set, so their lower bound is the control default
            // of 0. A stored opacity of -0.2 becomes 0.
            numericOpacity.Value = ClampDecimal(config.WatermarkOpacity, numericOpacity.Minimum, numericOpacity.Maximum);
            numericScale.Value = ClampDecimal(config.WatermarkScale, numericScale.Minimum, numericScale.Maximum);
            // Checking a radio can raise pkcs11Mode_CheckedChanged and start a detection that
            // fills the path box before the stored path below replaces it.
            radioPkcs11Automatic.Checked = config.Pkcs11Automatic;
            radioPkcs11Custom.Checked = !config.Pkcs11Automatic;
            textBoxPkcs11Path.Text = config.Pkcs11LibraryPath;
            UpdatePkcs11Controls();
            // Detection runs after the stored path has been written. In automatic mode the
            // detected library therefore replaces the stored path in the text box.
            if (config.Pkcs11Automatic) DetectPkcs11(false);
            // Setting a control to the value it already holds raises no change event. These
            // explicit calls make the enabled states and the preview match the loaded values in
            // every case, for example when Show signature stays unchecked.
            UpdateSignatureControls();
            UpdateAppearanceControls();
            RefreshImagePreview();
        }

        /// <summary>
        /// Maps a stored page name to a combo index, ignoring letter case and outer whitespace. A
        /// null value counts as "last". For example, " ALL " becomes "all" and selects index 2,
        /// "dynamic" selects 3, and any unknown word falls back to Last at index 1. The strings
        /// written by SaveSettings are all recognised here, so a value survives being saved and
        /// reloaded.
        /// </summary>
        private void SelectPage(string value)
        {
            string page = (value ?? "last").Trim().ToLowerInvariant();
            if (page == "first") comboBoxPage.SelectedIndex = 0;
            else if (page == "all pages" || page == "allpages" || page == "all") comboBoxPage.SelectedIndex = 2;
            else if (page == "dynamic") comboBoxPage.SelectedIndex = 3;
            else comboBoxPage.SelectedIndex = 1;
        }

        /// <summary>
        /// Maps a stored image type to a combo index: "sealingwax", "sealing wax" or "seal" select
        /// 1 and "custom" selects 2. Null and every other value select Logo at index 0.
        /// </summary>
        private void SelectImageType(string value)
        {
            string type = (value ?? "logo").Trim().ToLowerInvariant();
            if (type == "sealingwax" || type == "sealing wax" || type == "seal") comboBoxImageType.SelectedIndex = 1;
            else if (type == "custom") comboBoxImageType.SelectedIndex = 2;
            else comboBoxImageType.SelectedIndex = 0;
        }

        /// <summary>
        /// Converts a double to decimal, then limits it to the inclusive range. For example, 1.3
        /// with a range of 0 to 1 returns 1, and 0.5 is returned unchanged.
        /// </summary>
        private static decimal ClampDecimal(double value, decimal min, decimal max)
        {
            decimal result = (decimal)value;
            if (result < min) return min;
            if (result > max) return max;
            return result;
        }

        /// <summary>
        /// Builds the controls. A two-row main layout gives the tabs all remaining height and the
        /// button strip 55 pixels. The button strip flows right to left, so Save sits rightmost,
        /// then Test, then Close. Close carries DialogResult.Cancel and is the CancelButton. Save
        /// is the AcceptButton but sets DialogResult in its handler. Width and height allow 1 to
        /// 2000 with one decimal, opacity and scale allow up to 1 with two decimals, and the custom
        /// image box is read-only, so only the browse button changes it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            mainLayout = new TableLayoutPanel();
            tabControl = new TabControl();
            tabPageSignature = new TabPage();
            tabPageAppearance = new TabPage();
            tabPagePkcs11 = new TabPage();
            radioPkcs11Automatic = new RadioButton();
            radioPkcs11Custom = new RadioButton();
            textBoxPkcs11Path = new TextBox();
            buttonBrowsePkcs11 = new Button();
            buttonDetectPkcs11 = new Button();
            buttonShowDetectedProviders = new Button();
            labelPkcs11Path = new Label();
            labelPkcs11Status = new Label();
            labelPkcs11Info = new Label();
            signatureLayout = new TableLayoutPanel();
            appearanceLayout = new TableLayoutPanel();
            buttonsPanel = new FlowLayoutPanel();

            checkBoxPreview = new CheckBox();
            checkBoxShowSignature = new CheckBox();
            comboBoxPage = new ComboBox();
            textBoxExprX = new TextBox();
            textBoxExprY = new TextBox();
            numericWidth = new NumericUpDown();
            numericHeight = new NumericUpDown();
            textBoxReason = new TextBox();
            textBoxLocation = new TextBox();

            checkBoxAddImage = new CheckBox();
            comboBoxImageType = new ComboBox();
            pictureBoxImagePreview = new PictureBox();
            labelImageStatus = new Label();
            textBoxCustomImage = new TextBox();
            buttonBrowseImage = new Button();
            numericOpacity = new NumericUpDown();
            numericScale = new NumericUpDown();

            buttonSave = new Button();
            buttonTest = new Button();
            buttonClose = new Button();

            labelPage = new Label();
            labelExprX = new Label();
            labelExprY = new Label();
            labelWidth = new Label();
            labelHeight = new Label();
            labelReason = new Label();
            labelLocation = new Label();
            labelImageType = new Label();
            labelImagePreview = new Label();
            labelCustomImage = new Label();
            labelOpacity = new Label();
            labelScale = new Label();

            ((System.ComponentModel.ISupportInitialize)numericWidth).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericHeight).BeginInit();
            ((System.ComponentModel.ISupportInitialize)pictureBoxImagePreview).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericOpacity).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericScale).BeginInit();
            mainLayout.SuspendLayout();
            tabControl.SuspendLayout();
            tabPageSignature.SuspendLayout();
            tabPageAppearance.SuspendLayout();
            tabPagePkcs11.SuspendLayout();
            signatureLayout.SuspendLayout();
            appearanceLayout.SuspendLayout();
            buttonsPanel.SuspendLayout();
            SuspendLayout();

            // mainLayout
            mainLayout.ColumnCount = 1;
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mainLayout.Controls.Add(tabControl, 0, 0);
            mainLayout.Controls.Add(buttonsPanel, 0, 1);
            mainLayout.Dock = DockStyle.Fill;
            mainLayout.Location = new Point(0, 0);
            mainLayout.Name = "mainLayout";
            mainLayout.RowCount = 2;
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55F));
            mainLayout.Size = new Size(680, 570);
            mainLayout.TabIndex = 0;

            // tabControl
            tabControl.Controls.Add(tabPageSignature);
            tabControl.Controls.Add(tabPageAppearance);
            tabControl.Controls.Add(tabPagePkcs11);
            tabControl.Dock = DockStyle.Fill;
            tabControl.Location = new Point(8, 8);
            tabControl.Margin = new Padding(8);
            tabControl.Name = "tabControl";
            tabControl.SelectedIndex = 0;
            tabControl.Size = new Size(664, 499);
            tabControl.TabIndex = 0;

            // tabPageSignature
            tabPageSignature.Controls.Add(signatureLayout);
            tabPageSignature.Location = new Point(4, 22);
            tabPageSignature.Name = "tabPageSignature";
            tabPageSignature.Padding = new Padding(12);
            tabPageSignature.Size = new Size(656, 473);
            tabPageSignature.TabIndex = 0;
            tabPageSignature.Text = "Signature";
            tabPageSignature.UseVisualStyleBackColor = true;

            // tabPageAppearance
            tabPageAppearance.Controls.Add(appearanceLayout);
            tabPageAppearance.Location = new Point(4, 22);
            tabPageAppearance.Name = "tabPageAppearance";
            tabPageAppearance.Padding = new Padding(12);
            tabPageAppearance.Size = new Size(656, 473);
            tabPageAppearance.TabIndex = 1;
            tabPageAppearance.Text = "Appearance";
            tabPageAppearance.UseVisualStyleBackColor = true;

            // tabPagePkcs11
            tabPagePkcs11.Controls.Add(radioPkcs11Automatic);
            tabPagePkcs11.Controls.Add(radioPkcs11Custom);
            tabPagePkcs11.Controls.Add(labelPkcs11Path);
            tabPagePkcs11.Controls.Add(textBoxPkcs11Path);
            tabPagePkcs11.Controls.Add(buttonBrowsePkcs11);
            tabPagePkcs11.Controls.Add(buttonDetectPkcs11);
            tabPagePkcs11.Controls.Add(buttonShowDetectedProviders);
            tabPagePkcs11.Controls.Add(labelPkcs11Status);
            tabPagePkcs11.Controls.Add(labelPkcs11Info);
            tabPagePkcs11.Location = new Point(4, 22);
            tabPagePkcs11.Name = "tabPagePkcs11";
            tabPagePkcs11.Padding = new Padding(12);
            tabPagePkcs11.Size = new Size(656, 473);
            tabPagePkcs11.TabIndex = 2;
            tabPagePkcs11.Text = "PKCS#11";
            tabPagePkcs11.UseVisualStyleBackColor = true;

            radioPkcs11Automatic.AutoSize = true;
            radioPkcs11Automatic.Location = new Point(28, 30);
            radioPkcs11Automatic.Name = "radioPkcs11Automatic";
            radioPkcs11Automatic.Size = new Size(192, 17);
            radioPkcs11Automatic.Text = "Detect middleware automatically";
            radioPkcs11Automatic.UseVisualStyleBackColor = true;
            radioPkcs11Automatic.CheckedChanged += new EventHandler(pkcs11Mode_CheckedChanged);

            radioPkcs11Custom.AutoSize = true;
            radioPkcs11Custom.Location = new Point(28, 65);
            radioPkcs11Custom.Name = "radioPkcs11Custom";
            radioPkcs11Custom.Size = new Size(166, 17);
            radioPkcs11Custom.Text = "Use a custom PKCS#11 library";
            radioPkcs11Custom.UseVisualStyleBackColor = true;
            radioPkcs11Custom.CheckedChanged += new EventHandler(pkcs11Mode_CheckedChanged);

            labelPkcs11Path.AutoSize = true;
            labelPkcs11Path.Location = new Point(25, 109);
            labelPkcs11Path.Name = "labelPkcs11Path";
            labelPkcs11Path.Text = "PKCS#11 library:";

            textBoxPkcs11Path.Location = new Point(28, 130);
            textBoxPkcs11Path.Name = "textBoxPkcs11Path";
            textBoxPkcs11Path.Size = new Size(475, 20);

            buttonBrowsePkcs11.Location = new Point(512, 127);
            buttonBrowsePkcs11.Name = "buttonBrowsePkcs11";
            buttonBrowsePkcs11.Size = new Size(105, 25);
            buttonBrowsePkcs11.Text = "Browse...";
            buttonBrowsePkcs11.UseVisualStyleBackColor = true;
            buttonBrowsePkcs11.Click += new EventHandler(buttonBrowsePkcs11_Click);

            buttonDetectPkcs11.Location = new Point(28, 174);
            buttonDetectPkcs11.Name = "buttonDetectPkcs11";
            buttonDetectPkcs11.Size = new Size(130, 28);
            buttonDetectPkcs11.Text = "Detect again";
            buttonDetectPkcs11.UseVisualStyleBackColor = true;
            buttonDetectPkcs11.Click += new EventHandler(buttonDetectPkcs11_Click);

            buttonShowDetectedProviders.Location = new Point(170, 174);
            buttonShowDetectedProviders.Name = "buttonShowDetectedProviders";
            buttonShowDetectedProviders.Size = new Size(180, 28);
            buttonShowDetectedProviders.Text = "Show detected providers...";
            buttonShowDetectedProviders.UseVisualStyleBackColor = true;
            buttonShowDetectedProviders.Click += new EventHandler(buttonShowDetectedProviders_Click);

            labelPkcs11Status.AutoEllipsis = true;
            labelPkcs11Status.Location = new Point(28, 220);
            labelPkcs11Status.Name = "labelPkcs11Status";
            labelPkcs11Status.Size = new Size(589, 70);
            labelPkcs11Status.Text = "No middleware detected yet.";

            labelPkcs11Info.Location = new Point(28, 315);
            labelPkcs11Info.Name = "labelPkcs11Info";
            labelPkcs11Info.Size = new Size(589, 75);
            labelPkcs11Info.Text = "Automatic detection looks for installed PKCS#11 middleware used by Aruba/Bit4id, Namirial/FirmaCerta and InfoCert. If your device uses another middleware, select its PKCS#11 DLL manually.";

            // signatureLayout
            signatureLayout.ColumnCount = 2;
            signatureLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175F));
            signatureLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            signatureLayout.Controls.Add(checkBoxPreview, 0, 0);
            signatureLayout.SetColumnSpan(checkBoxPreview, 2);
            signatureLayout.Controls.Add(checkBoxShowSignature, 0, 1);
            signatureLayout.SetColumnSpan(checkBoxShowSignature, 2);

            signatureLayout.Controls.Add(labelPage, 0, 2);
            signatureLayout.Controls.Add(comboBoxPage, 1, 2);

            signatureLayout.Controls.Add(labelExprX, 0, 3);
            signatureLayout.Controls.Add(textBoxExprX, 1, 3);

            signatureLayout.Controls.Add(labelExprY, 0, 4);
            signatureLayout.Controls.Add(textBoxExprY, 1, 4);

            signatureLayout.Controls.Add(labelWidth, 0, 5);
            signatureLayout.Controls.Add(numericWidth, 1, 5);

            signatureLayout.Controls.Add(labelHeight, 0, 6);
            signatureLayout.Controls.Add(numericHeight, 1, 6);

            signatureLayout.Controls.Add(labelReason, 0, 7);
            signatureLayout.Controls.Add(textBoxReason, 1, 7);

            signatureLayout.Controls.Add(labelLocation, 0, 8);
            signatureLayout.Controls.Add(textBoxLocation, 1, 8);
            signatureLayout.Dock = DockStyle.Top;
            signatureLayout.Location = new Point(12, 12);
            signatureLayout.Name = "signatureLayout";
            signatureLayout.Padding = new Padding(10);
            signatureLayout.RowCount = 9;
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            signatureLayout.Size = new Size(632, 400);
            signatureLayout.TabIndex = 0;

            labelPage.AutoSize = true;
            labelPage.Margin = new Padding(3, 9, 3, 3);
            labelPage.Text = "Page:";

            labelExprX.AutoSize = true;
            labelExprX.Margin = new Padding(3, 9, 3, 3);
            labelExprX.Text = "Expr. X:";

            labelExprY.AutoSize = true;
            labelExprY.Margin = new Padding(3, 9, 3, 3);
            labelExprY.Text = "Expr. Y:";

            labelWidth.AutoSize = true;
            labelWidth.Margin = new Padding(3, 9, 3, 3);
            labelWidth.Text = "Width:";

            labelHeight.AutoSize = true;
            labelHeight.Margin = new Padding(3, 9, 3, 3);
            labelHeight.Text = "Height:";

            labelReason.AutoSize = true;
            labelReason.Margin = new Padding(3, 9, 3, 3);
            labelReason.Text = "Reason:";

            labelLocation.AutoSize = true;
            labelLocation.Margin = new Padding(3, 9, 3, 3);
            labelLocation.Text = "Location:";

            checkBoxPreview.AutoSize = true;
            checkBoxPreview.Margin = new Padding(3, 9, 3, 3);
            checkBoxPreview.Name = "checkBoxPreview";
            checkBoxPreview.Text = "Show document preview";
            checkBoxPreview.UseVisualStyleBackColor = true;

            checkBoxShowSignature.AutoSize = true;
            checkBoxShowSignature.Margin = new Padding(3, 9, 3, 3);
            checkBoxShowSignature.Name = "checkBoxShowSignature";
            checkBoxShowSignature.Text = "Show signature";
            checkBoxShowSignature.UseVisualStyleBackColor = true;
            checkBoxShowSignature.CheckedChanged += new EventHandler(checkBoxShowSignature_CheckedChanged);

            comboBoxPage.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxPage.FormattingEnabled = true;
            comboBoxPage.Items.AddRange(new object[]
            {
                "First",
                "Last",
                "All pages",
                "Dynamic"
            });
            comboBoxPage.Margin = new Padding(3, 6, 3, 3);
            comboBoxPage.Name = "comboBoxPage";
            comboBoxPage.Size = new Size(180, 21);
            comboBoxPage.SelectedIndexChanged += new EventHandler(comboBoxPage_SelectedIndexChanged);

            textBoxExprX.Dock = DockStyle.Fill;
            textBoxExprX.Margin = new Padding(3, 6, 3, 3);
            textBoxExprX.Name = "textBoxExprX";

            textBoxExprY.Dock = DockStyle.Fill;
            textBoxExprY.Margin = new Padding(3, 6, 3, 3);
            textBoxExprY.Name = "textBoxExprY";

            numericWidth.DecimalPlaces = 1;
            numericWidth.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
            numericWidth.Margin = new Padding(3, 6, 3, 3);
            numericWidth.Maximum = new decimal(new int[] { 2000, 0, 0, 0 });
            numericWidth.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numericWidth.Name = "numericWidth";
            numericWidth.Size = new Size(120, 20);
            numericWidth.Value = new decimal(new int[] { 200, 0, 0, 0 });

            numericHeight.DecimalPlaces = 1;
            numericHeight.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
            numericHeight.Margin = new Padding(3, 6, 3, 3);
            numericHeight.Maximum = new decimal(new int[] { 2000, 0, 0, 0 });
            numericHeight.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numericHeight.Name = "numericHeight";
            numericHeight.Size = new Size(120, 20);
            numericHeight.Value = new decimal(new int[] { 100, 0, 0, 0 });

            textBoxReason.Dock = DockStyle.Fill;
            textBoxReason.Margin = new Padding(3, 6, 3, 3);
            textBoxReason.Name = "textBoxReason";

            textBoxLocation.Dock = DockStyle.Fill;
            textBoxLocation.Margin = new Padding(3, 6, 3, 3);
            textBoxLocation.Name = "textBoxLocation";

            // appearanceLayout
            appearanceLayout.ColumnCount = 3;
            appearanceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175F));
            appearanceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            appearanceLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));

            appearanceLayout.Controls.Add(checkBoxAddImage, 0, 0);
            appearanceLayout.SetColumnSpan(checkBoxAddImage, 3);

            appearanceLayout.Controls.Add(labelImageType, 0, 1);
            appearanceLayout.Controls.Add(comboBoxImageType, 1, 1);
            appearanceLayout.SetColumnSpan(comboBoxImageType, 2);

            appearanceLayout.Controls.Add(labelImagePreview, 0, 2);
            appearanceLayout.Controls.Add(pictureBoxImagePreview, 1, 2);
            appearanceLayout.SetColumnSpan(pictureBoxImagePreview, 2);

            appearanceLayout.Controls.Add(labelImageStatus, 1, 3);
            appearanceLayout.SetColumnSpan(labelImageStatus, 2);

            appearanceLayout.Controls.Add(labelCustomImage, 0, 4);
            appearanceLayout.Controls.Add(textBoxCustomImage, 1, 4);
            appearanceLayout.Controls.Add(buttonBrowseImage, 2, 4);

            appearanceLayout.Controls.Add(labelOpacity, 0, 5);
            appearanceLayout.Controls.Add(numericOpacity, 1, 5);

            appearanceLayout.Controls.Add(labelScale, 0, 6);
            appearanceLayout.Controls.Add(numericScale, 1, 6);
            appearanceLayout.Dock = DockStyle.Fill;
            appearanceLayout.Location = new Point(12, 12);
            appearanceLayout.Name = "appearanceLayout";
            appearanceLayout.Padding = new Padding(10);
            appearanceLayout.RowCount = 7;
            appearanceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            appearanceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            appearanceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 210F));
            appearanceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            appearanceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            appearanceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            appearanceLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            appearanceLayout.Size = new Size(632, 449);
            appearanceLayout.TabIndex = 0;

            labelImageType.AutoSize = true;
            labelImageType.Margin = new Padding(3, 9, 3, 3);
            labelImageType.Text = "Image type:";

            labelImagePreview.AutoSize = true;
            labelImagePreview.Margin = new Padding(3, 9, 3, 3);
            labelImagePreview.Text = "Selected image:";

            labelCustomImage.AutoSize = true;
            labelCustomImage.Margin = new Padding(3, 9, 3, 3);
            labelCustomImage.Text = "Custom image:";

            labelOpacity.AutoSize = true;
            labelOpacity.Margin = new Padding(3, 9, 3, 3);
            labelOpacity.Text = "Opacity:";

            labelScale.AutoSize = true;
            labelScale.Margin = new Padding(3, 9, 3, 3);
            labelScale.Text = "Scale:";

            checkBoxAddImage.AutoSize = true;
            checkBoxAddImage.Margin = new Padding(3, 9, 3, 3);
            checkBoxAddImage.Name = "checkBoxAddImage";
            checkBoxAddImage.Text = "Add image to signature";
            checkBoxAddImage.UseVisualStyleBackColor = true;
            checkBoxAddImage.CheckedChanged += new EventHandler(checkBoxAddImage_CheckedChanged);

            comboBoxImageType.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxImageType.FormattingEnabled = true;
            comboBoxImageType.Items.AddRange(new object[]
            {
                "Logo",
                "Sealing wax",
                "Custom image"
            });
            comboBoxImageType.Margin = new Padding(3, 6, 3, 3);
            comboBoxImageType.Name = "comboBoxImageType";
            comboBoxImageType.Size = new Size(220, 21);
            comboBoxImageType.SelectedIndexChanged += new EventHandler(comboBoxImageType_SelectedIndexChanged);

            pictureBoxImagePreview.BackColor = Color.White;
            pictureBoxImagePreview.BorderStyle = BorderStyle.FixedSingle;
            pictureBoxImagePreview.Dock = DockStyle.Fill;
            pictureBoxImagePreview.Margin = new Padding(3, 6, 3, 3);
            pictureBoxImagePreview.Name = "pictureBoxImagePreview";
            pictureBoxImagePreview.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBoxImagePreview.TabStop = false;

            labelImageStatus.AutoEllipsis = true;
            labelImageStatus.Dock = DockStyle.Fill;
            labelImageStatus.ForeColor = SystemColors.GrayText;
            labelImageStatus.Margin = new Padding(3, 4, 3, 3);
            labelImageStatus.Name = "labelImageStatus";
            labelImageStatus.Text = "";

            textBoxCustomImage.Dock = DockStyle.Fill;
            textBoxCustomImage.Margin = new Padding(3, 6, 3, 3);
            textBoxCustomImage.Name = "textBoxCustomImage";
            textBoxCustomImage.ReadOnly = true;

            buttonBrowseImage.Margin = new Padding(3, 5, 3, 3);
            buttonBrowseImage.Name = "buttonBrowseImage";
            buttonBrowseImage.Size = new Size(88, 25);
            buttonBrowseImage.Text = "Select image...";
            buttonBrowseImage.UseVisualStyleBackColor = true;
            buttonBrowseImage.Click += new EventHandler(buttonBrowseImage_Click);

            numericOpacity.DecimalPlaces = 2;
            numericOpacity.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
            numericOpacity.Margin = new Padding(3, 6, 3, 3);
            numericOpacity.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            numericOpacity.Name = "numericOpacity";
            numericOpacity.Size = new Size(100, 20);
            numericOpacity.Value = new decimal(new int[] { 5, 0, 0, 65536 });

            numericScale.DecimalPlaces = 2;
            numericScale.Increment = new decimal(new int[] { 5, 0, 0, 131072 });
            numericScale.Margin = new Padding(3, 6, 3, 3);
            numericScale.Maximum = new decimal(new int[] { 1, 0, 0, 0 });
            numericScale.Name = "numericScale";
            numericScale.Size = new Size(100, 20);
            numericScale.Value = new decimal(new int[] { 1, 0, 0, 0 });

            // buttonsPanel
            buttonsPanel.Controls.Add(buttonSave);
            buttonsPanel.Controls.Add(buttonTest);
            buttonsPanel.Controls.Add(buttonClose);
            buttonsPanel.Dock = DockStyle.Fill;
            buttonsPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonsPanel.Location = new Point(3, 518);
            buttonsPanel.Name = "buttonsPanel";
            buttonsPanel.Padding = new Padding(0, 10, 15, 0);
            buttonsPanel.Size = new Size(674, 49);
            buttonsPanel.TabIndex = 1;
            buttonsPanel.WrapContents = false;

            buttonSave.Margin = new Padding(5);
            buttonSave.Name = "buttonSave";
            buttonSave.Size = new Size(85, 28);
            buttonSave.Text = "Save";
            buttonSave.UseVisualStyleBackColor = true;
            buttonSave.Click += new EventHandler(buttonSave_Click);

            buttonTest.Margin = new Padding(5);
            buttonTest.Name = "buttonTest";
            buttonTest.Size = new Size(85, 28);
            buttonTest.Text = "Test";
            buttonTest.UseVisualStyleBackColor = true;
            buttonTest.Click += new EventHandler(buttonTest_Click);

            buttonClose.DialogResult = DialogResult.Cancel;
            buttonClose.Margin = new Padding(5);
            buttonClose.Name = "buttonClose";
            buttonClose.Size = new Size(85, 28);
            buttonClose.Text = "Close";
            buttonClose.UseVisualStyleBackColor = true;

            // form
            AcceptButton = buttonSave;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonClose;
            ClientSize = new Size(680, 570);
            Controls.Add(mainLayout);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SignatureConfigurationForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Signature configuration";

            ((System.ComponentModel.ISupportInitialize)numericWidth).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericHeight).EndInit();
            ((System.ComponentModel.ISupportInitialize)pictureBoxImagePreview).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericOpacity).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericScale).EndInit();
            mainLayout.ResumeLayout(false);
            tabControl.ResumeLayout(false);
            tabPageSignature.ResumeLayout(false);
            tabPageAppearance.ResumeLayout(false);
            tabPagePkcs11.ResumeLayout(false);
            tabPagePkcs11.PerformLayout();
            signatureLayout.ResumeLayout(false);
            signatureLayout.PerformLayout();
            appearanceLayout.ResumeLayout(false);
            appearanceLayout.PerformLayout();
            buttonsPanel.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// The image options also depend on the signature being shown, so both tabs are refreshed.
        /// </summary>
        private void checkBoxShowSignature_CheckedChanged(object sender, EventArgs e)
        {
            UpdateSignatureControls();
            UpdateAppearanceControls();
        }

        /// <summary>
        /// Switching to or from Dynamic turns the expression boxes on or off.
        /// </summary>
        private void comboBoxPage_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateSignatureControls();
        }

        private void checkBoxAddImage_CheckedChanged(object sender, EventArgs e)
        {
            UpdateAppearanceControls();
        }

        /// <summary>
        /// A new type can enable or disable the custom path controls and points the preview at a
        /// different file.
        /// </summary>
        private void comboBoxImageType_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateAppearanceControls();
            RefreshImagePreview();
        }

        /// <summary>
        /// Every signature field follows the Show signature box. Index 3 is Dynamic, which needs no
        /// X and Y expressions. With the signature shown and Dynamic selected, page, size, reason
        /// and location are enabled while Expr. X and Expr. Y are disabled. An index of -1, meaning
        /// nothing is selected, still counts as needing expressions. The preview check box is never
        /// disabled here.
        /// </summary>
        private void UpdateSignatureControls()
        {
            bool signatureEnabled = checkBoxShowSignature.Checked;
            comboBoxPage.Enabled = signatureEnabled;
            numericWidth.Enabled = signatureEnabled;
            numericHeight.Enabled = signatureEnabled;
            textBoxReason.Enabled = signatureEnabled;
            textBoxLocation.Enabled = signatureEnabled;
            bool requiresExpressions = comboBoxPage.SelectedIndex != 3;
            textBoxExprX.Enabled = signatureEnabled && requiresExpressions;
            textBoxExprY.Enabled = signatureEnabled && requiresExpressions;
        }

        /// <summary>
        /// Enabling works as a chain: Show signature, then Add image, then the image options, then
        /// the custom path and browse button. With the signature shown, images on and Logo
        /// selected, the type list, opacity, scale and preview are enabled, but the custom path and
        /// browse button are not.
        /// </summary>
        private void UpdateAppearanceControls()
        {
            bool signatureEnabled = checkBoxShowSignature.Checked;
            checkBoxAddImage.Enabled = signatureEnabled;
            bool imageEnabled = signatureEnabled && checkBoxAddImage.Checked;
            comboBoxImageType.Enabled = imageEnabled;
            numericOpacity.Enabled = imageEnabled;
            numericScale.Enabled = imageEnabled;
            pictureBoxImagePreview.Enabled = imageEnabled;
            bool customEnabled = imageEnabled && IsCustomImageSelected();
            textBoxCustomImage.Enabled = customEnabled;
            buttonBrowseImage.Enabled = customEnabled;
        }

        private bool IsCustomImageSelected()
        {
            // Index 2 is the Custom image entry added by ApplyLocalization.
            return comboBoxImageType.SelectedIndex == 2;
        }

        /// <summary>
        /// Turns the combo index into the value stored in the config. An index of -1, with nothing
        /// selected, is treated like Logo at index 0.
        /// </summary>
        private string GetSelectedImageTypeValue()
        {
            if (comboBoxImageType.SelectedIndex == 1) return "sealingwax";
            if (comboBoxImageType.SelectedIndex == 2) return "custom";
            return "logo";
        }

        /// <summary>
        /// The built-in images live in a resources folder beside the executable. Any value other
        /// than "sealingwax" gives the logo file.
        /// </summary>
        private string GetBuiltInImagePath(string imageType)
        {
            string folder = Path.Combine(Application.StartupPath, "resources");
            if (imageType == "sealingwax") return Path.Combine(folder, "signature-sealing-wax.png");
            return Path.Combine(folder, "signature-logo.png");
        }

        /// <summary>
        /// For a custom image, a path browsed in this session takes priority over the text box. The
        /// result may be an empty string when no custom image was ever chosen, and callers treat
        /// that as "no image".
        /// </summary>
        private string GetImagePathForPreview()
        {
            string imageType = GetSelectedImageTypeValue();
            if (imageType == "custom")
            {
                if (!string.IsNullOrWhiteSpace(pendingCustomImageSource)) return pendingCustomImageSource;
                return textBoxCustomImage.Text;
            }

            return GetBuiltInImagePath(imageType);
        }

        /// <summary>
        /// The picture box does not dispose an image it replaces. The old bitmap is therefore
        /// detached and disposed here before a new one is loaded.
        /// </summary>
        private void RefreshImagePreview()
        {
            Image oldImage = pictureBoxImagePreview.Image;
            pictureBoxImagePreview.Image = null;
            if (oldImage != null) oldImage.Dispose();

            string path = GetImagePathForPreview();
            // A blank path and a missing file get different messages, and both leave the preview
            // empty.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                labelImageStatus.Text = string.IsNullOrWhiteSpace(path)
                    ? (resources.GetString("NoImageSelected") ?? "No image selected")
                    : string.Format(resources.GetString("ImageNotFound") ?? "Image not found: {0}", path);
                return;
            }

            try
            {
                // Reading through a stream opened with FileShare.ReadWrite and copying the result
                // into a new Bitmap lets both the stream and the file close at once. A lasting
                // lock would make the overwriting File.Copy in CopyCustomImageToManagedLocation
                // fail when the preview shows the managed copy.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image loaded = Image.FromStream(stream))
                {
                    pictureBoxImagePreview.Image = new Bitmap(loaded);
                }

                // Shows only the file name, not the full path.
                labelImageStatus.Text = Path.GetFileName(path);
            }
            catch (Exception ex)
            {
                // A corrupt or unreadable file only reports a status message here. Saving is not
                // blocked by this, since validation checks only that the file exists and its
                // extension.
                labelImageStatus.Text = string.Format(resources.GetString("UnablePreviewImage") ?? "Unable to preview image: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Lets the user pick a custom image. The choice is only remembered and previewed here; the
        /// file is copied when the settings are saved.
        /// </summary>
        private void buttonBrowseImage_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = resources.GetString("SelectSignatureImage") ?? "Select signature image";
                dialog.Filter = "Image files (*.jpg;*.jpeg;*.png;*.bmp;*.gif)|*.jpg;*.jpeg;*.png;*.bmp;*.gif|JPEG images (*.jpg;*.jpeg)|*.jpg;*.jpeg|PNG images (*.png)|*.png|Bitmap images (*.bmp)|*.bmp|GIF images (*.gif)|*.gif|All files (*.*)|*.*";
                dialog.FilterIndex = 1;
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The "All files" filter lets any file through, so the extension is checked
                    // again after the dialog closes.
                    if (!IsSupportedImageExtension(dialog.FileName))
                    {
                        MessageBox.Show(resources.GetString("UnsupportedImageFormat") ?? "Unsupported image format. Supported formats are JPG, JPEG, PNG, BMP and GIF.",
                            resources.GetString("InvalidImage") ?? "Invalid image", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Kept as pending so SaveSettings knows this file still has to be copied into
                    // the managed folder.
                    pendingCustomImageSource = dialog.FileName;
                    textBoxCustomImage.Text = dialog.FileName;
                    RefreshImagePreview();
                }
            }
        }

        /// <summary>
        /// Compares the extension without regard to letter case. For example, "Logo.PNG" gives
        /// ".png", which passes, while a ".tiff" file or a name with no extension fails.
        /// </summary>
        private static bool IsSupportedImageExtension(string path)
        {
            string extension = Path.GetExtension(path);
            if (string.IsNullOrWhiteSpace(extension)) return false;
            extension = extension.ToLowerInvariant();
            return extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp" || extension == ".gif";
        }

        /// <summary>
        /// Copies the image to a fixed name under the config folder, keeping its extension. A
        /// source ending in .PNG becomes custom-signature.png in the signature-images folder,
        /// overwriting any earlier copy with that extension. A blank source returns an empty string
        /// and copies nothing.
        /// </summary>
        private string CopyCustomImageToManagedLocation(string sourcePath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath)) return string.Empty;
            string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            string folder = Path.Combine(DSCConfigXML.Instance.ConfigPath, "signature-images");
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            string destination = Path.Combine(folder, "custom-signature" + extension);
            string normalizedSource = Path.GetFullPath(sourcePath);
            string normalizedDestination = Path.GetFullPath(destination);
            // When the source already is the managed copy, as on a second save without browsing,
            // the copy is skipped because a file cannot be copied onto itself. Full paths are
            // compared without regard to letter case.
            if (!string.Equals(normalizedSource, normalizedDestination, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(normalizedSource, normalizedDestination, true);
            }

            return normalizedDestination;
        }

        /// <summary>
        /// Stops at the first failed check, shows a warning and switches to the tab that holds the
        /// problem. When the signature is not shown, it returns true at once, so the image and
        /// PKCS#11 checks are skipped as well.
        /// </summary>
        private bool ValidateSignatureSettings()
        {
            if (!checkBoxShowSignature.Checked) return true;

            if (comboBoxPage.SelectedItem == null)
            {
                MessageBox.Show(resources.GetString("SelectSignaturePage") ?? "Please select the signature page.", resources.GetString("invalidInput") ?? "Invalid input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabPageSignature;
                return false;
            }

            // Dynamic positioning is accepted only together with the document preview option.
            if (comboBoxPage.SelectedIndex == 3 && !checkBoxPreview.Checked)
            {
                MessageBox.Show(resources.GetString("DynamicRequiresPreview") ?? "Dynamic positioning requires document preview.", resources.GetString("invalidInput") ?? "Invalid input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabPageSignature;
                return false;
            }

            // For fixed positions, the expressions are only checked for being non-blank here;
            // their content is not parsed.
            if (comboBoxPage.SelectedIndex != 3 && (string.IsNullOrWhiteSpace(textBoxExprX.Text) || string.IsNullOrWhiteSpace(textBoxExprY.Text)))
            {
                MessageBox.Show(resources.GetString("ExpressionsRequired") ?? "Expr. X and Expr. Y are required.", resources.GetString("invalidInput") ?? "Invalid input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                tabControl.SelectedTab = tabPageSignature;
                return false;
            }

            // The file must exist for built-in images too, so a missing resources file blocks
            // saving while images are enabled.
            if (checkBoxAddImage.Checked)
            {
                string imagePath = GetImagePathForPreview();
                if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
                {
                    MessageBox.Show(resources.GetString("SelectValidSignatureImage") ?? "Please select a valid signature image.", resources.GetString("invalidInput") ?? "Invalid input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    tabControl.SelectedTab = tabPageAppearance;
                    return false;
                }

                // Checks the extension again for a custom path that came from the stored config
                // rather than from the browse dialog.
                if (IsCustomImageSelected() && !IsSupportedImageExtension(imagePath))
                {
                    MessageBox.Show("Unsupported image format. Supported formats are JPG, JPEG, PNG, BMP and GIF.", "Invalid image", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    tabControl.SelectedTab = tabPageAppearance;
                    return false;
                }
            }

            // Only custom mode is checked here. The library must exist and load through
            // TestLibrary, and a non-blank Error counts as a failure.
            if (radioPkcs11Custom.Checked)
            {
                string pkcs11Path = textBoxPkcs11Path.Text.Trim();
                if (string.IsNullOrWhiteSpace(pkcs11Path) || !File.Exists(pkcs11Path))
                {
                    MessageBox.Show(resources.GetString("SelectValidPkcs11Library") ?? "Please select a valid PKCS#11 library.", resources.GetString("invalidInput") ?? "Invalid input", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    tabControl.SelectedTab = tabPagePkcs11;
                    return false;
                }

                Pkcs11ProviderInfo info = Pkcs11ProviderDetector.TestLibrary(pkcs11Path);
                if (!string.IsNullOrWhiteSpace(info.Error))
                {
                    MessageBox.Show(string.Format(resources.GetString("Pkcs11LibraryCannotBeLoaded") ?? "The selected PKCS#11 library cannot be loaded.\n\n{0}", info.Error),
                        resources.GetString("InvalidPkcs11Library") ?? "Invalid PKCS#11 library", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    tabControl.SelectedTab = tabPagePkcs11;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies every control value into the singleton config and writes it with Save. The page
        /// index is written as "first", "all pages", "dynamic" or "last", which SelectPage reads
        /// back to the same entry. An exception from copying the image or from Save goes to the
        /// caller.
        /// </summary>
        private void SaveSettings()
        {
            DSCConfigXML config = DSCConfigXML.Instance;
            config.ShowDocumentPreview = checkBoxPreview.Checked;
            config.ShowSignature = checkBoxShowSignature.Checked;
            config.SignaturePage = comboBoxPage.SelectedIndex == 0 ? "first" :
                comboBoxPage.SelectedIndex == 2 ? "all pages" :
                comboBoxPage.SelectedIndex == 3 ? "dynamic" : "last";
            config.SignatureExprX = textBoxExprX.Text;
            config.SignatureExprY = textBoxExprY.Text;
            config.SignatureWidth = (double)numericWidth.Value;
            config.SignatureHeight = (double)numericHeight.Value;
            config.SignatureReason = textBoxReason.Text;
            config.SignatureLocation = textBoxLocation.Text;
            config.Pkcs11Automatic = radioPkcs11Automatic.Checked;
            config.Pkcs11LibraryPath = textBoxPkcs11Path.Text.Trim();
            config.AddWatermarkToSignature = checkBoxAddImage.Checked;
            config.WatermarkOpacity = (double)numericOpacity.Value;
            config.WatermarkScale = (double)numericScale.Value;

            string imageType = GetSelectedImageTypeValue();
            config.SignatureImageType = imageType;
            // A custom image is copied into the managed folder before the config is saved, and
            // both image settings then point at the copy.
            if (imageType == "custom")
            {
                string sourcePath = !string.IsNullOrWhiteSpace(pendingCustomImageSource)
                    ? pendingCustomImageSource
                    : textBoxCustomImage.Text;
                string copiedPath = CopyCustomImageToManagedLocation(sourcePath);
                config.CustomSignatureImage = copiedPath;
                config.WatermarkImage = copiedPath;
                // Showing the copied path and clearing the pending source makes the next save find
                // source and destination equal, so no copy is made.
                textBoxCustomImage.Text = copiedPath;
                pendingCustomImageSource = string.Empty;
            }
            else
            {
                // For built-in types, CustomSignatureImage is left unchanged, so the earlier
                // custom copy is still shown if Custom is chosen again.
                config.WatermarkImage = GetBuiltInImagePath(imageType);
            }

            config.Save();
            // Reloads the preview, which for a custom image now reads the managed copy.
            RefreshImagePreview();
        }

        /// <summary>
        /// Setting DialogResult to anything other than None closes a modal form. Failed validation
        /// or a failed save sets None so the dialog stays open with the user's input intact.
        /// </summary>
        private void buttonSave_Click(object sender, EventArgs e)
        {
            if (!ValidateSignatureSettings())
            {
                DialogResult = DialogResult.None;
                return;
            }

            try
            {
                SaveSettings();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                DialogResult = DialogResult.None;
                MessageBox.Show(string.Format(resources.GetString("UnableSaveSignatureConfiguration") ?? "Unable to save signature configuration.\n\n{0}", ex.Message),
                    resources.GetString("SignatureConfiguration") ?? "Signature configuration",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the same validation as Save, then checks that a PKCS#11 library loads, without
        /// saving anything. Any exception, including one from resolving the path, is shown as a
        /// failed test.
        /// </summary>
        private void buttonTest_Click(object sender, EventArgs e)
        {
            if (!ValidateSignatureSettings()) return;

            try
            {
                string resolvedPath;
                if (radioPkcs11Automatic.Checked)
                {
                    // In automatic mode, the path comes from the detector at this moment rather
                    // than from the text box.
                    resolvedPath = Pkcs11ProviderDetector.ResolveLibraryPath();
                }
                else
                {
                    resolvedPath = textBoxPkcs11Path.Text.Trim();
                }

                Pkcs11ProviderInfo info = Pkcs11ProviderDetector.TestLibrary(resolvedPath);
                // A library that does not load fails the test with its error. A missing token is
                // still reported as a valid configuration.
                if (!string.IsNullOrWhiteSpace(info.Error)) throw new InvalidOperationException(info.Error);
                // The message for a valid setup lists the library path, then one line about
                // whether a token is present.
                string tokenLine = info.HasToken ?
                    (resources.GetString("TokenAvailable") ?? "A token / smart card is currently available.")
                    : (resources.GetString("TokenNotAvailable") ?? "The middleware loads correctly, but no token / smart card is currently available.");

                MessageBox.Show((resources.GetString("SignatureConfigurationValid") ?? "Signature configuration is valid.") + "\n\n" +
                                (resources.GetString("Pkcs11Library") ?? "PKCS#11 library") + ":\n" + resolvedPath + "\n\n" + tokenLine,
                    resources.GetString("SignatureConfiguration") ?? "Signature configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(resources.GetString("Pkcs11TestFailed") ?? "PKCS#11 middleware test failed.\n\n{0}", ex.Message),
                    resources.GetString("SignatureConfiguration") ?? "Signature configuration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Wired to both radio buttons. Whenever automatic mode is checked at the time of the
        /// event, a detection runs without a message box.
        /// </summary>
        private void pkcs11Mode_CheckedChanged(object sender, EventArgs e)
        {
            UpdatePkcs11Controls();
            if (radioPkcs11Automatic.Checked) DetectPkcs11(false);
        }

        /// <summary>
        /// Automatic mode makes the path read-only, because detection fills it, and only allows
        /// Detect again. Custom mode allows browsing and typing a path instead.
        /// </summary>
        private void UpdatePkcs11Controls()
        {
            bool automatic = radioPkcs11Automatic.Checked;
            textBoxPkcs11Path.ReadOnly = automatic;
            buttonBrowsePkcs11.Enabled = !automatic;
            buttonDetectPkcs11.Enabled = automatic;
        }

        /// <summary>
        /// Starts the dialog in the folder of the current path when that file exists. The chosen
        /// library is tested at once and the result goes to the status label. The path is kept even
        /// when loading fails, and validation then rejects it when saving.
        /// </summary>
        private void buttonBrowsePkcs11_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = resources.GetString("SelectPkcs11Library") ?? "Select PKCS#11 library";
                dialog.Filter = "PKCS#11 libraries (*.dll)|*.dll|All files (*.*)|*.*";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (!string.IsNullOrWhiteSpace(textBoxPkcs11Path.Text) && File.Exists(textBoxPkcs11Path.Text))
                {
                    dialog.InitialDirectory = Path.GetDirectoryName(textBoxPkcs11Path.Text);
                    dialog.FileName = Path.GetFileName(textBoxPkcs11Path.Text);
                }

                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    textBoxPkcs11Path.Text = dialog.FileName;
                    Pkcs11ProviderInfo info = Pkcs11ProviderDetector.TestLibrary(dialog.FileName);
                    labelPkcs11Status.Text = !string.IsNullOrWhiteSpace(info.Error) ?
                        string.Format(resources.GetString("UnableLoadSelectedLibrary") ?? "Unable to load the selected library: {0}", info.Error) :
                        (info.HasToken ?
                            (resources.GetString("LibraryLoadedToken") ?? "Library loaded successfully. A token / smart card was detected.") :
                            (resources.GetString("LibraryLoadedNoToken") ?? "Library loaded successfully. No token / smart card is currently available."));
                }
            }
        }

        private void buttonDetectPkcs11_Click(object sender, EventArgs e)
        {
            // Unlike detection on load or on a mode change, this passes true so the result also
            // appears in a message box.
            DetectPkcs11(true);
        }

        /// <summary>
        /// Lists every detected provider in a separate window. A detection failure is reported as a
        /// warning instead of opening the list.
        /// </summary>
        private void buttonShowDetectedProviders_Click(object sender, EventArgs e)
        {
            try
            {
                List<Pkcs11ProviderInfo> providers = Pkcs11ProviderDetector.Detect(true);
                ShowPkcs11ProvidersDialog(providers);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(resources.GetString("UnableEnumeratePkcs11") ?? "Unable to enumerate PKCS#11 providers.\n\n{0}", ex.Message),
                    resources.GetString("Pkcs11Diagnostics") ?? "PKCS#11 diagnostics", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds a temporary window that lists every detected provider with its load status, token
        /// state, library path and error. Rows are marked Selected using the same rule as
        /// DetectPkcs11.
        /// </summary>
        private void ShowPkcs11ProvidersDialog(List<Pkcs11ProviderInfo> providers)
        {
            using (Form dialog = new Form())
            using (ListView list = new ListView())
            using (Button closeButton = new Button())
            using (Label info = new Label())
            {
                dialog.Text = resources.GetString("DetectedPkcs11Providers") ?? "Detected PKCS#11 providers";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = true;
                dialog.ShowIcon = false;
                dialog.Size = new Size(950, 480);
                dialog.MinimumSize = new Size(700, 360);

                // Prefers the first provider that loads and has a token, and otherwise the first
                // one that loads. When none loads, no row is marked.
                Pkcs11ProviderInfo selected = providers.Find(delegate (Pkcs11ProviderInfo p) { return string.IsNullOrWhiteSpace(p.Error) && p.HasToken; });
                if (selected == null) selected = providers.Find(delegate (Pkcs11ProviderInfo p) { return string.IsNullOrWhiteSpace(p.Error); });

                // For example, three providers where one fails and one of the other two has a
                // token give "3 module(s): 2 loadable, 1 with a token".
                int loadable = providers.FindAll(delegate (Pkcs11ProviderInfo p) { return string.IsNullOrWhiteSpace(p.Error); }).Count;
                int withToken = providers.FindAll(delegate (Pkcs11ProviderInfo p) { return string.IsNullOrWhiteSpace(p.Error) && p.HasToken; }).Count;
                info.AutoSize = false;
                info.Dock = DockStyle.Top;
                info.Height = 42;
                info.Padding = new Padding(8, 8, 8, 4);
                info.Text = providers.Count > 0
                    ? string.Format(resources.GetString("FoundPkcs11Modules") ?? "Found {0} module(s): {1} loadable, {2} with a token / smart card currently available.", providers.Count, loadable, withToken)
                    : (resources.GetString("NoKnownPkcs11Modules") ?? "No known PKCS#11 modules were found.");

                list.Dock = DockStyle.Fill;
                list.View = View.Details;
                list.FullRowSelect = true;
                list.GridLines = true;
                list.HideSelection = false;
                list.MultiSelect = false;
                list.Columns.Add(resources.GetString("Selected") ?? "Selected", 70);
                list.Columns.Add(resources.GetString("Provider") ?? "Provider", 175);
                list.Columns.Add(resources.GetString("Status") ?? "Status", 105);
                list.Columns.Add(resources.GetString("Token") ?? "Token", 75);
                list.Columns.Add(resources.GetString("Pkcs11Library") ?? "PKCS#11 library", 390);
                list.Columns.Add(resources.GetString("Details") ?? "Details", 250);

                foreach (Pkcs11ProviderInfo provider in providers)
                {
                    string status = string.IsNullOrWhiteSpace(provider.Error) ? (resources.GetString("Loadable") ?? "Loadable") : (resources.GetString("Error") ?? "Error");
                    // A provider that failed to load shows "-" for token, since its token state
                    // was never checked.
                    string token = !string.IsNullOrWhiteSpace(provider.Error) ? "-" : (provider.HasToken ? (resources.GetString("Yes") ?? "Yes") : (resources.GetString("No") ?? "No"));
                    // Rows are matched by library path without regard to letter case, so every row
                    // sharing the selected path is marked.
                    string selectedText = selected != null && string.Equals(selected.LibraryPath, provider.LibraryPath, StringComparison.OrdinalIgnoreCase) ? (resources.GetString("Yes") ?? "Yes") : string.Empty;
                    ListViewItem item = new ListViewItem(selectedText);
                    item.SubItems.Add(provider.Vendor ?? string.Empty);
                    item.SubItems.Add(status);
                    item.SubItems.Add(token);
                    item.SubItems.Add(provider.LibraryPath ?? string.Empty);
                    item.SubItems.Add(provider.Error ?? string.Empty);
                    item.Tag = provider;
                    list.Items.Add(item);
                }

                // A double-click shows the full details of the clicked row, read back from the
                // provider stored in its Tag.
                list.DoubleClick += delegate (object sender, EventArgs args)
                {
                    if (list.SelectedItems.Count == 0) return;
                    Pkcs11ProviderInfo provider = list.SelectedItems[0].Tag as Pkcs11ProviderInfo;
                    if (provider == null) return;
                    string details = (resources.GetString("Provider") ?? "Provider") + ": " + (provider.Vendor ?? string.Empty) + "\n" +
                        (resources.GetString("Library") ?? "Library") + ": " + (provider.LibraryPath ?? string.Empty) + "\n" +
                        (resources.GetString("Status") ?? "Status") + ": " + (string.IsNullOrWhiteSpace(provider.Error) ? (resources.GetString("Loadable") ?? "Loadable") : (resources.GetString("Error") ?? "Error")) + "\n" +
                        (resources.GetString("Token") ?? "Token") + " / smart card: " + (provider.HasToken ? (resources.GetString("Available") ?? "Available") : (resources.GetString("NotDetected") ?? "Not detected")) +
                        (string.IsNullOrWhiteSpace(provider.Error) ? string.Empty : "\n\nError:\n" + provider.Error);
                    MessageBox.Show(details, resources.GetString("Pkcs11ProviderDetails") ?? "PKCS#11 provider details", MessageBoxButtons.OK, string.IsNullOrWhiteSpace(provider.Error) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                };

                closeButton.Text = resources.GetString("Close") ?? "Close";
                // Closing is the only action, so the button is both the accept and the cancel
                // button and Enter or Esc closes the window.
                closeButton.DialogResult = DialogResult.OK;
                closeButton.AutoSize = true;
                closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

                // The panel is not in a using block. It is a child of the dialog and is disposed
                // together with it.
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 44;
                buttons.Padding = new Padding(8, 7, 8, 5);
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Controls.Add(closeButton);

                // Docking is applied from the last added control to the first. The bottom buttons
                // and the top info label therefore take their space first, and the list, added
                // first, fills what remains.
                dialog.Controls.Add(list);
                dialog.Controls.Add(info);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = closeButton;
                dialog.CancelButton = closeButton;
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Picks a provider with the same preference as the provider list and puts its path and a
        /// description into the path box and status label. For example, with providers A failing, B
        /// loading without a token and C loading with a token, C is chosen. The showMessage flag
        /// decides whether the result also appears in a message box.
        /// </summary>
        private void DetectPkcs11(bool showMessage)
        {
            try
            {
                List<Pkcs11ProviderInfo> providers = Pkcs11ProviderDetector.Detect(true);
                Pkcs11ProviderInfo selected = providers.Find(delegate (Pkcs11ProviderInfo p) { return string.IsNullOrWhiteSpace(p.Error) && p.HasToken; });
                if (selected == null) selected = providers.Find(delegate (Pkcs11ProviderInfo p) { return string.IsNullOrWhiteSpace(p.Error); });

                if (selected != null)
                {
                    textBoxPkcs11Path.Text = selected.LibraryPath;
                    // The localized "Detected" string must keep the placeholders {0}, {1} and {2}
                    // for vendor, library path and token line. The token lines start with a line
                    // break of their own.
                    labelPkcs11Status.Text = string.Format(resources.GetString("Detected") ?? "Detected: {0}\n{1}{2}",
                        selected.Vendor, selected.LibraryPath,
                        selected.HasToken ? (resources.GetString("TokenSmartCardAvailable") ?? "\nToken / smart card available.") : (resources.GetString("MiddlewareNoToken") ?? "\nMiddleware available; no token / smart card currently detected."));
                    if (showMessage) MessageBox.Show(labelPkcs11Status.Text, resources.GetString("Pkcs11Middleware") ?? "PKCS#11 middleware", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // When nothing loads, the path is cleared. The status then says whether
                    // libraries were found but failed to load, or none were found at all.
                    textBoxPkcs11Path.Text = string.Empty;
                    labelPkcs11Status.Text = providers.Count > 0 ?
                        (resources.GetString("Pkcs11LibrariesNotLoadable") ?? "PKCS#11 libraries were found, but none could be loaded by this application.")
                        : (resources.GetString("NoKnownPkcs11Middleware") ?? "No known PKCS#11 middleware was found.");
                    if (showMessage) MessageBox.Show(labelPkcs11Status.Text, resources.GetString("Pkcs11Middleware") ?? "PKCS#11 middleware", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // A detection exception only updates the status, or also shows a message box when
                // showMessage is set, and the path box is left as it was.
                labelPkcs11Status.Text = string.Format(resources.GetString("AutomaticDetectionFailed") ?? "Automatic detection failed: {0}", ex.Message);
                if (showMessage) MessageBox.Show(labelPkcs11Status.Text, resources.GetString("Pkcs11Middleware") ?? "PKCS#11 middleware", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The preview bitmap was created by this form and is not owned by the picture box, so it
        /// is disposed here before the component container and the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (pictureBoxImagePreview != null && pictureBoxImagePreview.Image != null)
                {
                    pictureBoxImagePreview.Image.Dispose();
                    pictureBoxImagePreview.Image = null;
                }
                if (components != null)
                    components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
