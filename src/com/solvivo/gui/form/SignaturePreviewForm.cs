/*
 * The constructor loads the PDF with GemBox and resolves the configured page. When the signature
 * is shown, it also resolves the position and a stamp bitmap of that size. pagePanel_Paint draws
 * the page scaled to fit the panel and places the stamp by converting from PDF coordinates. Mouse
 * clicks, drags and page changes all move the one shared position object through MoveStamp, which
 * keeps it on the page. Finish records the choice and, for Sign, the position, then ends the
 * dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using com.solvivo.signature;
using GemBox.Pdf;
using ValreVik.config;

namespace com.solvivo.gui.form
{
    /// <summary>
    /// Shows the page the signature goes on, as a blank sheet of the page's size, with the stamp
    /// at the position signing will use. With the "dynamic" page the user picks the page and
    /// places the stamp with the mouse.
    /// </summary>
    public class SignaturePreviewForm : Form
    {
        private const String GEMBOX_LICENSE = "YOUR-GEMBOX-PDF-LICENSE-KEY";
        /// <summary>
        /// Gap in panel pixels between the panel edge and the drawn sheet, on each side.
        /// </summary>
        private const int PagePadding = 10;
        private readonly PdfDocument document;
        private readonly DSCConfigXML config;
        private readonly bool dynamicPage;
        private Bitmap stamp;
        /// <summary>
        /// Null when the signature is not shown; the stamp is then neither drawn nor movable.
        /// </summary>
        private SignaturePosition position;
        private int pageIndex;
        private Panel pagePanel;
        private NumericUpDown numericPage;
        private Label labelPage;
        private Button buttonSign;
        private Button buttonSkip;
        private Button buttonCancelBatch;

        /// <summary>
        /// A password-protected PDF throws InvalidPdfPasswordException from here.
        /// </summary>
        public SignaturePreviewForm(string filePath, DSCConfigXML config, string signerName)
        {
            ComponentInfo.SetLicense(GEMBOX_LICENSE);
            this.config = config;
            document = PdfDocument.Load(filePath);
            dynamicPage = string.Equals(config.SignaturePage, "dynamic", StringComparison.OrdinalIgnoreCase);
            InitializeComponent();
            Text = System.IO.Path.GetFileName(filePath);
            pageIndex = SignPDF.ResolveConfiguredPageIndex(document, config);
            if (config.ShowSignature)
            {
                position = ResolvePosition(pageIndex);
                // The stamp is rendered once at the position's size; moving it or changing page
                // does not render it again.
                stamp = SignPDF.CreateSignatureAppearancePreview(config, signerName, config.SignatureReason, config.SignatureLocation, position.Width, position.Height);
            }
            numericPage.Maximum = document.Pages.Count;
            // pageIndex is zero-based, while the page box shows 1 to the page count.
            numericPage.Value = pageIndex + 1;
            // Page choice is offered only for dynamic placement of a shown signature; otherwise
            // the configured page stays.
            numericPage.Enabled = dynamicPage && config.ShowSignature;
        }

        /// <summary>
        /// Stays None when the form is closed without pressing one of its three buttons.
        /// </summary>
        public SignaturePreviewResult PreviewResult { get; private set; } = SignaturePreviewResult.None;

        /// <summary>
        /// Null unless Sign was chosen while a signature is shown.
        /// </summary>
        public SignaturePosition SignaturePosition { get; private set; }

        /// <summary>
        /// The position the expressions give on that page. Dynamic placement takes no expressions,
        /// so one that cannot be evaluated starts the stamp in the page's centre.
        /// </summary>
        private SignaturePosition ResolvePosition(int page)
        {
            // Outside dynamic placement the exception is not caught and reaches the constructor's
            // caller.
            try
            {
                return SignPDF.ResolveConfiguredPosition(document, config, page);
            }
            catch (Exception) when (dynamicPage)
            {
                // Width and height are at least 1 unit. On a 595x842 page, a 150x50 stamp starts
                // at ((595-150)/2, (842-50)/2) = (222.5, 396).
                SignaturePosition centre = new SignaturePosition { PageIndex = page, Width = Math.Max(1, config.SignatureWidth), Height = Math.Max(1, config.SignatureHeight) };
                MoveStamp(centre, (document.Pages[page].Size.Width - centre.Width) / 2, (document.Pages[page].Size.Height - centre.Height) / 2);
                return centre;
            }
        }

        /// <summary>
        /// Moves the stamp's lower-left corner to the point (PDF units), kept on the page.
        /// </summary>
        private void MoveStamp(SignaturePosition target, double x, double y)
        {
            PdfSize size = document.Pages[target.PageIndex].Size;
            // Clamped into 0 to page size minus stamp size, and a stamp wider than the page is
            // pinned at 0. With page width 595 and stamp width 150, x = 500 becomes 445 and x =
            // -20 becomes 0.
            target.X = Math.Max(0, Math.Min(Math.Max(0, size.Width - target.Width), x));
            target.Y = Math.Max(0, Math.Min(Math.Max(0, size.Height - target.Height), y));
        }

        private double PageScale
        {
            get
            {
                PdfSize size = document.Pages[pageIndex].Size;
                // Takes the smaller ratio so the whole page fits and keeps its aspect. For a
                // 520x662 client area and a 595x842 page: min(500/595, 642/842) ≈ min(0.840,
                // 0.762) = 0.762.
                return Math.Min((pagePanel.ClientSize.Width - 2 * PagePadding) / size.Width, (pagePanel.ClientSize.Height - 2 * PagePadding) / size.Height);
            }
        }

        /// <summary>
        /// Centres the stamp on the clicked point of the panel.
        /// </summary>
        internal void PlaceStampAt(Point panelPoint)
        {
            // Ignored unless placement is dynamic and a stamp exists.
            if (!dynamicPage || position == null) return;
            double scale = PageScale;
            double pageHeight = document.Pages[pageIndex].Size.Height;
            // Converts panel pixels to PDF units, flips the vertical axis, then subtracts half the
            // stamp so the click lands at its centre. With scale 0.5, page height 842, a 150x50
            // stamp and a click at (110, 110): x = 200 - 75 = 125, y = 842 - 200 - 25 = 617.
            MoveStamp(position, (panelPoint.X - PagePadding) / scale - position.Width / 2, pageHeight - (panelPoint.Y - PagePadding) / scale - position.Height / 2);
            pagePanel.Invalidate();
        }

        private void numericPage_ValueChanged(object sender, EventArgs e)
        {
            // The stamp keeps its coordinates on the new page and is only clamped again, because
            // pages can differ in size.
            pageIndex = (int)numericPage.Value - 1;
            if (position != null)
            {
                position.PageIndex = pageIndex;
                MoveStamp(position, position.X, position.Y);
            }
            pagePanel.Invalidate();
        }

        private void pagePanel_Paint(object sender, PaintEventArgs e)
        {
            double scale = PageScale;
            PdfSize size = document.Pages[pageIndex].Size;
            Rectangle sheet = new Rectangle(PagePadding, PagePadding, (int)(size.Width * scale), (int)(size.Height * scale));
            e.Graphics.FillRectangle(Brushes.White, sheet);
            e.Graphics.DrawRectangle(Pens.Gray, sheet);
            // The blank sheet is still drawn when there is no stamp.
            if (stamp == null || position == null) return;
            // PDF coordinates start at the bottom left; the panel's at the top left.
            e.Graphics.DrawImage(stamp, (float)(PagePadding + position.X * scale), (float)(PagePadding + (size.Height - position.Y - position.Height) * scale),
                (float)(position.Width * scale), (float)(position.Height * scale));
        }

        private void Finish(SignaturePreviewResult result)
        {
            PreviewResult = result;
            // Skip and Cancel batch leave SignaturePosition null. Every button sets DialogResult
            // to OK, so callers must read PreviewResult.
            if (result == SignaturePreviewResult.Sign && position != null)
                SignaturePosition = position.Clone();
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The loaded document and the stamp bitmap belong to the form and are released
                // with it.
                document.Dispose();
                if (stamp != null) stamp.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.pagePanel = new Panel();
            this.numericPage = new NumericUpDown();
            this.labelPage = new Label();
            this.buttonSign = new Button();
            this.buttonSkip = new Button();
            this.buttonCancelBatch = new Button();
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            ((System.ComponentModel.ISupportInitialize)this.numericPage).BeginInit();
            this.SuspendLayout();

            this.pagePanel.Dock = DockStyle.Fill;
            this.pagePanel.BackColor = Color.DimGray;
            this.pagePanel.Name = "pagePanel";
            this.pagePanel.Paint += new PaintEventHandler(this.pagePanel_Paint);
            this.pagePanel.Resize += delegate { pagePanel.Invalidate(); };
            this.pagePanel.MouseDown += delegate (object sender, MouseEventArgs e) { PlaceStampAt(e.Location); };
            this.pagePanel.MouseMove += delegate (object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Left) PlaceStampAt(e.Location); };

            this.labelPage.Text = "Page:";
            this.labelPage.AutoSize = true;
            this.labelPage.Margin = new Padding(3, 8, 3, 3);
            this.numericPage.Minimum = 1;
            this.numericPage.Width = 60;
            this.numericPage.Name = "numericPage";
            this.numericPage.ValueChanged += new EventHandler(this.numericPage_ValueChanged);

            this.buttonSign.Text = "Sign";
            this.buttonSign.Name = "buttonSign";
            this.buttonSign.Click += delegate { Finish(SignaturePreviewResult.Sign); };
            this.buttonSkip.Text = "Skip document";
            this.buttonSkip.AutoSize = true;
            this.buttonSkip.Name = "buttonSkip";
            this.buttonSkip.Click += delegate { Finish(SignaturePreviewResult.SkipDocument); };
            this.buttonCancelBatch.Text = "Cancel batch";
            this.buttonCancelBatch.AutoSize = true;
            this.buttonCancelBatch.Name = "buttonCancelBatch";
            this.buttonCancelBatch.Click += delegate { Finish(SignaturePreviewResult.CancelBatch); };

            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 38;
            buttons.Controls.AddRange(new Control[] { labelPage, numericPage, buttonSign, buttonSkip, buttonCancelBatch });

            this.ClientSize = new Size(520, 700);
            this.Controls.Add(this.pagePanel);
            this.Controls.Add(buttons);
            this.AcceptButton = this.buttonSign;
            this.Name = "SignaturePreviewForm";
            this.StartPosition = FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)this.numericPage).EndInit();
            this.ResumeLayout(false);
        }
    }
}
