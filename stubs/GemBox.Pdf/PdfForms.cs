// Stand-in for GemBox.Pdf's form fields: one signature field a document, signed by PDFsharp when
// the document is saved.
using System;
using System.Threading.Tasks;
using GemBox.Pdf.Annotations;
using GemBox.Pdf.Content;
using GemBox.Pdf.Security;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Signatures;

namespace GemBox.Pdf.Annotations
{
    public enum PdfScaleCondition { Always, IfBigger, IfSmaller, Never }

    public enum PdfTextPlacement { TextOnly, IconOnly }
}

namespace GemBox.Pdf.Forms
{
    public sealed class PdfForm
    {
        internal PdfForm(PdfDocument document) { Fields = new PdfFieldCollection(document); }

        public PdfFieldCollection Fields { get; }
    }

    public sealed class PdfFieldCollection
    {
        private readonly PdfDocument document;
        private PdfSignatureField signatureField;

        internal PdfFieldCollection(PdfDocument document) { this.document = document; }

        /// <summary>An invisible signature field.</summary>
        public PdfSignatureField AddSignature()
        {
            return signatureField = new PdfSignatureField(0, new XRect());
        }

        /// <summary>A visible signature field at the rectangle in PDF user space (origin bottom-left).</summary>
        public PdfSignatureField AddSignature(PdfPage page, double x, double y, double width, double height)
        {
            return signatureField = new PdfSignatureField(document.Pages.IndexOf(page), new XRect(x, y, width, height));
        }

        internal void PrepareSignature()
        {
            if (signatureField == null || signatureField.Signer == null) return;
            PdfSignatureField field = signatureField;
            DigitalSignatureOptions options = new DigitalSignatureOptions
            {
                Reason = field.Appearance.Reason,
                Location = field.Appearance.Location,
                PageIndex = field.PageIndex,
                Rectangle = field.Rectangle,
                AppearanceHandler = new IconAppearanceHandler(field.Appearance)
            };
            DigitalSignatureHandler.ForDocument(document.Inner, new CmsDigitalSigner(field.Signer), options);
        }
    }

    public sealed class PdfSignatureField
    {
        internal PdfSignatureField(int pageIndex, XRect rectangle)
        {
            PageIndex = pageIndex;
            Rectangle = rectangle;
            Appearance = new PdfSignatureAppearance();
        }

        internal int PageIndex { get; }
        internal XRect Rectangle { get; }
        internal PdfSigner Signer { get; private set; }

        public PdfSignatureAppearance Appearance { get; }

        /// <summary>The signature is made when the document is saved.</summary>
        public void Sign(PdfSigner signer)
        {
            Signer = signer;
        }
    }

    public sealed class PdfSignatureAppearance
    {
        public string Reason { get; set; }
        public string Location { get; set; }
        public PdfImage Icon { get; set; }
        public PdfScaleCondition IconScaleCondition { get; set; }
        public bool IconScaleProportional { get; set; } = true;
        public PdfPoint IconAlignment { get; set; }
        public PdfTextPlacement TextPlacement { get; set; }
    }

    /// <summary>Draws the icon into the widget: stretched to fill it, or fitted and aligned.</summary>
    internal sealed class IconAppearanceHandler : IAnnotationAppearanceHandler
    {
        private readonly PdfSignatureAppearance appearance;

        internal IconAppearanceHandler(PdfSignatureAppearance appearance) { this.appearance = appearance; }

        public void DrawAppearance(XGraphics gfx, XRect rect)
        {
            if (appearance.Icon == null) return;
            XImage image = appearance.Icon.CreateXImage();
            double width = rect.Width, height = rect.Height;
            if (appearance.IconScaleProportional)
            {
                double ratio = Math.Min(rect.Width / image.PointWidth, rect.Height / image.PointHeight);
                width = image.PointWidth * ratio;
                height = image.PointHeight * ratio;
            }
            // The graphics draw into the widget's own form, whose origin is the widget's corner.
            gfx.DrawImage(image,
                (rect.Width - width) * appearance.IconAlignment.X,
                (rect.Height - height) * (1 - appearance.IconAlignment.Y),
                width, height);
        }
    }

    /// <summary>PDFsharp's signer: a detached CMS over the byte range PDFsharp hands in.</summary>
    internal sealed class CmsDigitalSigner : IDigitalSigner
    {
        private readonly PdfSigner signer;

        internal CmsDigitalSigner(PdfSigner signer) { this.signer = signer; }

        public string CertificateName => signer.DigitalId.CertificateSubject;

        public Task<int> GetSignatureSizeAsync() => Task.FromResult(16384);

        public Task<byte[]> GetSignatureAsync(System.IO.Stream stream)
        {
            // The ranged stream is read from its start with Read(); CopyTo does not read it whole.
            stream.Position = 0;
            System.IO.MemoryStream data = new System.IO.MemoryStream();
            byte[] buffer = new byte[81920];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) data.Write(buffer, 0, read);
            return Task.FromResult(signer.CreateCms(data.ToArray()));
        }
    }
}
