// Stand-in for GemBox.Pdf's page content and images, drawn with PDFsharp.
using System.IO;
using PdfSharp.Drawing;

namespace GemBox.Pdf.Content
{
    public sealed class PdfImage
    {
        private readonly byte[] data;

        private PdfImage(byte[] data) { this.data = data; }

        public static PdfImage Load(Stream stream)
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return new PdfImage(copy.ToArray());
        }

        internal XImage CreateXImage()
        {
            return XImage.FromStream(new MemoryStream(data, false));
        }
    }

    public sealed class PdfContent
    {
        private readonly PdfPage page;

        internal PdfContent(PdfPage page) { this.page = page; }

        /// <summary>Draws the image with its lower-left corner at the point (PDF user space).</summary>
        public void DrawImage(PdfImage image, PdfPoint point, PdfSize size)
        {
            using (XGraphics gfx = XGraphics.FromPdfPage(page.Inner, XGraphicsPdfPageOptions.Append))
            {
                gfx.DrawImage(image.CreateXImage(), point.X, page.Size.Height - point.Y - size.Height, size.Width, size.Height);
            }
        }
    }
}
