/*
 * Drives the main window's drag-and-drop batch with document preview and a visible signature
 * turned on. UiSession's Pilot answers each SignaturePreviewForm, and every other window goes to
 * JobTests.UserChoices. Each test starts a RunningServer and a UiSession, drops freshly copied
 * PDFs, then polls until the grid shows the expected rows and the sign manager is no longer busy.
 * Results are checked in three places: the grid rows, the files still queued in
 * MainForm.filePaths, and the signed PDFs stored under the server's data folder.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using com.solvivo.gui.form;
using ValreVik.config;
using Xunit;

namespace DigitalSignatureClient.Tests
{
    /// <summary>The signature preview before each document, driving SignManager's batch.</summary>
    public class PreviewTests : IDisposable
    {
        /// <summary>
        /// This is the shared singleton, so the settings made here are the ones the product code
        /// reads, and they stay in force for later test classes unless reset.
        /// </summary>
        private readonly DSCConfigXML config = DSCConfigXML.Instance;

        public PreviewTests()
        {
            TestEnvironment.Init();
            config.ShowDocumentPreview = true;
            config.ShowSignature = true;
            config.SignaturePage = "first";
            config.SignatureExprX = "PAGE_CENTER - SIGN_WIDTH / 2";
            config.SignatureExprY = "PAGE_MIDDLE - SIGN_HEIGHT / 2";
            config.SignatureWidth = 200;
            config.SignatureHeight = 100;
        }

        /// <summary>
        /// Only preview and visible signature are switched back off; the page, expression and size
        /// settings stay on the shared singleton.
        /// </summary>
        public void Dispose()
        {
            config.ShowDocumentPreview = false;
            config.ShowSignature = false;
        }

        /// <summary>Answers each preview with the next button, in order.</summary>
        private static Func<Form, bool> Previews(params string[] buttons)
        {
            // The counter is shared by every call of the returned function, so the n-th preview
            // gets the n-th button. A preview beyond the last button throws
            // IndexOutOfRangeException.
            int next = 0;
            return form =>
            {
                if (!(form is SignaturePreviewForm)) return JobTests.UserChoices(form);
                // Returning true makes UiSession mark the window as handled, so the same preview
                // is not clicked again on the next timer tick.
                UiSession.Click(form, buttons[next++]);
                return true;
            };
        }

        private static string[] Files(int count, int pages = 1)
        {
            string folder = TestEnvironment.NewFolder("preview");
            return Enumerable.Range(0, count).Select(i =>
            {
                string file = Path.Combine(folder, "doc" + i + ".pdf");
                File.Copy(TestPdf.Create(pages), file);
                return file;
            }).ToArray();
        }

        [Fact]
        public void SignSkipAndCancelBatchDriveTheQueue()
        {
            using (RunningServer server = new RunningServer("Feature_100"))
            using (UiSession ui = new UiSession(server))
            {
                string[] files = Files(4);
                // Document 0 is signed and document 1 skipped. Cancelling the batch at document 2
                // records it as skipped and leaves document 3 unprocessed in MainForm.filePaths.
                ui.Pilot = Previews("buttonSign", "buttonSkip", "buttonCancelBatch");
                ui.Drop(files);
                Assert.True(ui.WaitFor(() => ui.Rows().Count == 3 && !Program().isBusy()));
                Assert.Equal(new[] { "Aggiunto /Contratti/doc0.pdf", "Saltato /Contratti/doc1.pdf", "Saltato /Contratti/doc2.pdf" }, ui.Rows());
                Assert.Equal(new[] { files[3] }, MainForm.filePaths);
                // On a 595 by 842 page the centring expressions give 297.5 - 100 = 197.5 and 421 -
                // 50 = 371, so the 200 by 100 stamp reaches 397.5 and 471.
                Assert.Equal(new[] { 197.5, 371, 397.5, 471 }, TestPdf.Rects(File.ReadAllBytes(Path.Combine(server.Data, "Contratti", "doc0.pdf"))).Single());
                Assert.False(File.Exists(Path.Combine(server.Data, "Contratti", "doc1.pdf")));
            }
        }

        [Fact]
        public void DynamicStampIsPlacedOnTheChosenPageAndKeptOnIt()
        {
            config.SignaturePage = "dynamic";
            using (RunningServer server = new RunningServer("Feature_100"))
            using (UiSession ui = new UiSession(server))
            {
                ui.Pilot = form =>
                {
                    if (!(form is SignaturePreviewForm)) return JobTests.UserChoices(form);
                    SignaturePreviewForm preview = (SignaturePreviewForm)form;
                    // These steps are queued on the form's thread ahead of the click that
                    // UiSession.Click also queues with BeginInvoke, so the page changes and
                    // placement are done before signing.
                    form.BeginInvoke(new Action(() =>
                    {
                        ((NumericUpDown)UiSession.FindField(form.GetType(), "numericPage").GetValue(form)).Value = 1;
                        ((NumericUpDown)UiSession.FindField(form.GetType(), "numericPage").GetValue(form)).Value = 2;
                        // A point far outside the page is held inside it: the asserted rectangle
                        // ends at the right edge (595 - 200 = 395) and sits on the bottom edge at
                        // y 0.
                        preview.PlaceStampAt(new Point(10000, 10000));
                    }));
                    UiSession.Click(form, "buttonSign");
                    return true;
                };
                ui.Drop(Files(1, 2));
                Assert.True(ui.WaitFor(() => ui.Rows().Count == 1 && !Program().isBusy()));
                byte[] signed = File.ReadAllBytes(Path.Combine(server.Data, "Contratti", "doc0.pdf"));
                Assert.Equal(new[] { 395.0, 0, 595, 100 }, TestPdf.Rects(signed).Single());
                using (PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(signed), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                {
                    // Moving to page 1 and then to page 2 must leave the stamp only on the second
                    // page, index 1.
                    Assert.Equal(0, document.Pages[0].Annotations.Count);
                    Assert.Equal(1, document.Pages[1].Annotations.Count);
                }
            }
        }

        [Fact]
        public void ServerDownDuringUploadStopsTheBatchAndKeepsTheRest()
        {
            using (RunningServer server = new RunningServer("Feature_100"))
            using (UiSession ui = new UiSession(server))
            {
                string[] files = Files(2);
                ui.Pilot = form =>
                {
                    if (!(form is SignaturePreviewForm)) return JobTests.UserChoices(form);
                    // Stopping the server before the sign click makes the upload of doc0 fail.
                    server.Dispose();
                    UiSession.Click(form, "buttonSign");
                    return true;
                };
                ui.Drop(files);
                Assert.True(ui.WaitFor(() => ui.Messages.Any(m => m.Contains("Connection to SolviVo has been lost")) && !Program().isBusy()));
                Assert.True(ui.WaitFor(() => ui.Rows().Count == 1));
                Assert.Equal("Errore /Contratti/doc0.pdf", ui.Rows().Single());
                // The batch stops after the failure, so doc1 stays queued and is not tried.
                Assert.Equal(new[] { files[1] }, MainForm.filePaths);
            }
        }

        private static com.solvivo.logic.SignManager Program()
        {
            return com.solvivo.Program.signManager;
        }
    }
}
