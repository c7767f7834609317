// Stand-in for the GemBox.Pdf component (not served by any registry here). It keeps only the
// members that the SolviVo client calls and hands the PDF work on to PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using GemBox.Pdf.Content;
using GemBox.Pdf.Forms;
using GemBox.Pdf.Security;
using PdfSharp.Pdf.IO;

namespace GemBox.Pdf
{
    /// <summary>
    /// GemBox's licence stays in force: serial keys cannot be validated here, so only the documented
    /// free key is accepted (free mode: at most two pages). The first key set stays.
    /// </summary>
    public static class ComponentInfo
    {
        private const string FreeLimitedKey = "FREE-LIMITED-KEY";
        private static string licenseKey;

        public static void SetLicense(string serialKey)
        {
            if (licenseKey == null) licenseKey = serialKey ?? string.Empty;
        }

        internal static void CheckLicense()
        {
            if (licenseKey != FreeLimitedKey)
                throw new InvalidOperationException("GemBox.Pdf: the licence key is missing or not valid.");
        }
    }

    public sealed class SaveOptions
    {
        public static readonly SaveOptions Pdf = new SaveOptions();
    }

    public struct PdfSize
    {
        public PdfSize(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public struct PdfPoint
    {
        public PdfPoint(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public sealed class PdfPage
    {
        internal PdfPage(PdfSharp.Pdf.PdfPage page)
        {
            Inner = page;
            Content = new PdfContent(this);
        }

        internal PdfSharp.Pdf.PdfPage Inner { get; }

        public PdfSize Size => new PdfSize(Inner.Width.Point, Inner.Height.Point);

        public PdfContent Content { get; }
    }

    public sealed class PdfDocument : IDisposable
    {
        private PdfDocument(PdfSharp.Pdf.PdfDocument document)
        {
            Inner = document;
            Pages = new List<PdfPage>();
            foreach (PdfSharp.Pdf.PdfPage page in document.Pages) Pages.Add(new PdfPage(page));
            Form = new PdfForm(this);
        }

        internal PdfSharp.Pdf.PdfDocument Inner { get; }

        public IList<PdfPage> Pages { get; }

        public PdfForm Form { get; }

        /// <summary>
        /// A PDF protected by an open password throws InvalidPdfPasswordException.
        /// </summary>
        public static PdfDocument Load(string path)
        {
            ComponentInfo.CheckLicense();
            PdfSharp.Pdf.PdfDocument document;
            try
            {
                document = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
            }
            catch (PdfReaderException ex) when (ex.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                throw new InvalidPdfPasswordException(ex.Message, ex);
            }
            if (document.PageCount > 2)
            {
                document.Dispose();
                throw new InvalidOperationException("GemBox.Pdf free mode loads documents of at most two pages.");
            }
            return new PdfDocument(document);
        }

        public void Save(Stream stream, SaveOptions options)
        {
            Form.Fields.PrepareSignature();
            Inner.Save(stream, false);
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }
}
