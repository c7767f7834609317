using System;
using System.Net;
using System.Text;
using System.Windows;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using LDOfficeCore.bean;
using System.ComponentModel;
using ValreVik;
using System.Windows.Forms;
using ValreVik.config;
using BackgroundWorkerDemo;
using System.Resources;
using NLog;
using System.Reflection;
using com.solvivo.gui.form;


namespace com.solvivo.logic
{
    class SignManager
    {

        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private static BackgroundWorker backgroundWorker;
        private string certificateName = "";
        private string pin = "";
        private AlertForm alert;
        private LDFolder targetFolderLD;
        private bool useLocalCertificate = true;
        private ResourceManager resources = null;

        public SignManager()
        {
            this.resources = new ResourceManager(typeof(ValreVik.resources.application));
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
        }

        private void backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
            BackgroundWorker worker = sender as BackgroundWorker;

            List<string> filePaths = Program.mainForm.GetFilePaths();
            Dictionary<string, LDDocument> docsDict = Program.mainForm.GetDocsDict();

            string defaultPath = DSCConfigXML.Instance.ConfigPath;
            int totalPdfFile = filePaths.Count;
            int currentStep = 1;

            // The queue list is consumed from the front, so the loop ends when it is empty;
            // currentStep counts attempts for the progress percentage. Example: 4 queued files
            // report 25, 50, 75, 100.
            for (; filePaths.Count > 0; currentStep++)
            {
                if (worker.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                else
                {
                        bool errorOnSolviVo = false;
                        string filePath = filePaths.ElementAt(0);
                        string fileName = Path.GetFileName(filePath);
                        string folderPath;
                        try {
                            // The folder path is refreshed from the server before each document,
                            // which doubles as a connectivity check: a WebException here stops the
                            // batch before the file leaves the queue.
                            folderPath = Program.documentLogic.GetFolderPath(targetFolderLD.ID);
                            if (!string.IsNullOrEmpty(folderPath)) targetFolderLD.Path = folderPath;
                        } catch (Exception ex) {
                            WebException webEx = FindWebException(ex);
                            if (webEx != null) {
                                log.Error(ex, "Unable to connect to SolviVo before processing document {0}", fileName);
                                ShowSolviVoConnectionError(fileName, webEx, false);
                                e.Cancel = true;
                                break;
                            }
                            // Non-network failures propagate to the outer catch, which reports
                            // them and leaves the remaining documents queued.
                            throw;
                        }
                        string targetPath = targetFolderLD.Path + "/" + fileName;
                        // Signing operation in progress
                        Program.mainForm.AddFileToTable(filePath, MainForm.STATUS_ADDING);

                        // The file is removed from the queue only after the connectivity check
                        // passed, so a connection failure above keeps it for a later run.
                        filePaths.RemoveAt(0);

                        string signerSubject = null;
                        // For a local certificate the stored value is the certificate's subject;
                        // for the smart card path it is replaced by the subject returned from
                        // signing.
                        if (UseLocalCertificate) {
                            signerSubject = com.solvivo.signature.SignHelper.GetCertificateSubject(com.solvivo.signature.LogicalCertificateStore.getCertificateByName(CertificateName));
                        }

                        Stream signature = null;

                        try {
                            // Only the first 1024 bytes are scanned for "%PDF-", so files with a
                            // header further in are rejected.
                            if (!HasValidPdfHeader(filePath)) {
                                log.Error("Invalid PDF file {0}: PDF header (%PDF-) not found in the first 1024 bytes.", filePath);
                                Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_ERROR);

                                ShowDocumentError("Invalid PDF document",
                                    "The document cannot be signed because it does not contain a valid PDF header.\n\n" +
                                    fileName);

                                // Skipped and failed documents still advance progress, so the bar
                                // reaches 100 even when some documents fail.
                                worker.ReportProgress(currentStep * 100 / totalPdfFile);
                                continue;
                            }

                            com.solvivo.signature.SignaturePosition signaturePosition = null;
                            if(DSCConfigXML.Instance.ShowDocumentPreview)
                            {				 
                                SignaturePreviewResult previewResult = SignaturePreviewResult.None;
                                try {
                                    // The preview dialog must be shown on the UI thread; Invoke
                                    // blocks this worker until the dialog closes, so previewResult
                                    // and signaturePosition are set before they are read.
                                    Program.mainForm.Invoke((MethodInvoker)delegate
                                    {
                                        using (SignaturePreviewForm previewForm = new SignaturePreviewForm(filePath, DSCConfigXML.Instance,
                                                UseLocalCertificate ? CertificateName : SubjectCN))
                                        {
                                            previewForm.ShowDialog(Program.mainForm);
                                            previewResult = previewForm.PreviewResult;
                                            if (previewResult == SignaturePreviewResult.Sign)
                                                signaturePosition = previewForm.SignaturePosition;
                                        }
                                    });
                                } catch (Exception previewException) {
                                    // The password exception may be wrapped, so the whole
                                    // InnerException chain is searched.
                                    if (FindInvalidPdfPasswordException(previewException) != null) {
                                        log.Error(previewException, "Password protected PDF cannot be opened: {0}", fileName);
                                        Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_ERROR);

                                        ShowDocumentError("Password protected PDF",
                                            "The PDF document is protected by an open password and cannot be signed.\n\n" +
                                            "Document:\n" + fileName + "\n\n" +
                                            "The document has been skipped and the batch will continue.");

                                        worker.ReportProgress(currentStep * 100 / totalPdfFile);
                                        continue;
                                    }

                                    log.Error(previewException, "Unable to preview PDF document {0}", fileName);
                                    Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_ERROR);

                                    ShowDocumentError("Unable to open PDF document",
                                        "Unable to open PDF document:\n\n" +
                                        fileName + "\n\n" +
                                        "Reason:\n" + GetInnermostMessage(previewException));

                                    worker.ReportProgress(currentStep * 100 / totalPdfFile);
                                    continue;
                                }

                                // CancelBatch stops the whole batch; the current file was already
                                // removed from the queue and is marked skipped.
                                if (previewResult == SignaturePreviewResult.CancelBatch) {
                                    log.Info("Signature batch cancelled by user while previewing document {0}", fileName);
                                    Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_SKIP);
                                    e.Cancel = true;
                                    break;
                                }

                                if (previewResult == SignaturePreviewResult.SkipDocument) {
                                    log.Info("Signature skipped by user for document {0}", fileName);
                                    Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_SKIP);
                                    worker.ReportProgress(currentStep * 100 / totalPdfFile);
                                    continue;
                                }

                                // Any result other than Sign, including None when the dialog set
                                // nothing, skips signing.
                                if (previewResult != SignaturePreviewResult.Sign) {
                                    // Defensive fallback: never sign from the queue when the preview was not confirmed.
                                    Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_SKIP);
                                    worker.ReportProgress(currentStep * 100 / totalPdfFile);
                                    continue;
                                }

                                // Cancellation may have been requested while the modal preview was
                                // open, so it is checked again before signing.
                                if (worker.CancellationPending) {
                                    e.Cancel = true;
                                    break;
                                }

                            }

                            // signaturePosition stays null when preview is disabled; signing then
                            // gets no chosen position.
                            if (UseLocalCertificate)
                            {
                                signature = com.solvivo.signature.SignPDF.signDocument(
                                    com.solvivo.signature.LogicalCertificateStore.getCertificateByName(CertificateName),
                                    DSCConfigXML.Instance.SignatureReason,
                                    DSCConfigXML.Instance.SignatureLocation,
                                    filePath,
                                    signaturePosition);
                            }
                            else
                            {
                                string certificateSubject = "";
                                signature = com.solvivo.signature.SignPDF.signDocument(
                                    DSCConfigXML.Instance,
                                    DSCConfigXML.Instance.SignatureReason,
                                    DSCConfigXML.Instance.SignatureLocation,
                                    filePath,
                                    Pin,
                                    SubjectCN,
                                    out certificateSubject,
                                    signaturePosition
                                    );
                                // The out subject is stored as the value passed to
                                // MarkDocumentSigned for smart card signatures.
                                signerSubject = certificateSubject;             
                            }
                        }
                        catch (Exception ex)
                        {
                            if (FindInvalidPdfPasswordException(ex) != null) {
                                log.Error(ex, "Password protected PDF cannot be signed: {0}", fileName);
                                Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_ERROR);

                                ShowDocumentError("Password protected PDF",
                                    "The PDF document is protected by an open password and cannot be signed.\n\n" +
                                    "Document:\n" + fileName + "\n\n" +
                                    "The document has been skipped and the batch will continue.");

                                worker.ReportProgress(currentStep * 100 / totalPdfFile);
                                continue;
                            }

                            // folderPath is definitely assigned here because the earlier catch
                            // either breaks or rethrows.
                            log.Error(ex, "Error signing document from {} to {}", fileName, folderPath);
                            Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_ERROR);
                            string errorMessage = "Error signing document:\n" +
                                fileName + "\n\n" +
                                "Exception details:\n" + ex.ToString();
                            Program.mainForm.Invoke((MethodInvoker)delegate
                                {
                                    MessageBox.Show(Program.mainForm, errorMessage, "Error signing document", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                });
                            worker.ReportProgress(currentStep * 100 / totalPdfFile);
                            continue;
                        }

                        try
                        {
                            // This branch replaces an existing server document found by file name
                            // in docsDict; a name missing from the dictionary throws and is
                            // handled by the upload catch.
                            if (Program.mainForm.PDF)
                            {
                                LDDocument doc = docsDict[fileName];
                                long docId = doc.ID;
                                log.Debug("Checkout document: {}, ID: {}", fileName, docId);
                                Program.documentLogic.Checkout(docId);
                                // The signed stream is written to a fixed temp file under the
                                // config path, so only one batch at a time can use it; the sign
                                // method guards this with IsBusy.
                                using (var outputFile = File.Create(defaultPath + "\\DORTANORTempFile"))
                                {
                                    // The signature stream is rewound because signing may leave
                                    // its position at the end.
                                    signature.Position = 0;
                                    signature.CopyTo(outputFile);
                                }
                                using (FileStream fileStream = new FileStream(defaultPath + "\\DORTANORTempFile", FileMode.Open, FileAccess.Read)) {
                                    Program.documentLogic.Checkin(docId, doc.FileName, fileStream);
                                }
                                // The document is marked signed only after checkin succeeded, so a
                                // failed upload never leaves it marked.
                                Program.documentLogic.MarkDocumentSigned(docId, signerSubject);

                                Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_UPDATED);

                                log.Debug("Document: {}, ID: {} signed and updated", doc.FileName, doc.ID);

                                TryDeleteFile(defaultPath + "\\DORTANORTempFile");
                                // The local source file is deleted only in this branch, after a
                                // successful checkin.
                                TryDeleteFile(filePath);

                            }
                            else
                            {
                                // New documents are created in the target folder; an existing name
                                // asks the user before overwriting.
                                if (!Program.documentLogic.DocumentExist(targetFolderLD.ID, fileName))
                                {
                                    long docId;
                                    using (FileStream fileStream = new FileStream(defaultPath + "\\DORTANORTempFile", FileMode.Create, FileAccess.ReadWrite)) {
                                        signature.Position = 0;
                                        signature.CopyTo(fileStream);
                                        // Rewound so the upload reads the copy from its start.
                                        fileStream.Position = 0;
                                        docId = Program.documentLogic.CreateDocumentSimple(targetFolderLD.ID, fileName, DSCConfigXML.Instance.Language, fileStream);
                                    }
                                    Program.documentLogic.MarkDocumentSigned(docId, signerSubject);
                                    Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_ADDED);
                                    log.Debug("Document {} signed and added to {}", fileName, folderPath);
                                } else {
                                    // This MessageBox is shown from the worker thread without an
                                    // owner, unlike the other dialogs that go through Invoke.
                                    if (MessageBox.Show(string.Format(resources.GetString("DocumentAlreadyExist"), targetPath), resources.GetString("Warning"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                    {
                                            long docId = Program.documentLogic.GetDocumentID(targetFolderLD.ID, fileName);
                                            Program.documentLogic.Checkout(docId);
                                            using (FileStream fileStream = new FileStream(defaultPath + "\\DORTANORTempFile", FileMode.Create, FileAccess.ReadWrite)) {
                                                signature.Position = 0;
                                                signature.CopyTo(fileStream);
                                                fileStream.Position = 0;
                                                Program.documentLogic.Checkin(docId, fileName, fileStream);
                                            }
                                            Program.documentLogic.MarkDocumentSigned(docId, signerSubject);
                                            Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_UPDATED);
                                            log.Debug("Document {} signed and updated to {}", fileName, folderPath);
                                    } else
                                    {
                                        Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_SKIP);
                                    }
                                }
                                TryDeleteFile(defaultPath + "\\DORTANORTempFile");
                            }
                        }
                        catch (Exception ex)
                        {
                            errorOnSolviVo = true;
                            log.Error(ex, "Error uploading signed document from {} to {}", fileName, folderPath);
                            // The temp file is removed on any upload failure so the next document
                            // starts from a fresh file.
                            TryDeleteFile(defaultPath + "\\DORTANORTempFile");
                            WebException webEx = FindWebException(ex);
                            // A network failure stops the whole batch; other upload errors only
                            // mark this document and continue.
                            if (webEx != null) {
                                Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_ERROR);
                                ShowSolviVoConnectionError(fileName, webEx, true);
                                e.Cancel = true;
                                break;
                            }
                        }
                        finally {
                            // Disposed on every path out of the upload block, including break and
                            // continue.
                            if (signature != null) signature.Dispose();
                        }

                        if (errorOnSolviVo) {
                            Program.mainForm.AddFileToTable(targetPath, MainForm.STATUS_ERROR);
                        }

                        worker.ReportProgress(currentStep * 100 / totalPdfFile);
                    }
            }
            } catch (Exception ex) {
                log.Error(ex, "Unexpected error while processing signing batch");
                ShowDocumentError("Signing error",
                    "An unexpected error occurred while processing the signing queue.\n\n" +
                    "The remaining documents have been left in the queue.\n\n" +
                    "Reason:\n" + GetInnermostMessage(ex));
            }
        }

        private static GemBox.Pdf.Security.InvalidPdfPasswordException FindInvalidPdfPasswordException(Exception exception) {
            for (Exception current = exception; current != null; current = current.InnerException) {
                GemBox.Pdf.Security.InvalidPdfPasswordException passwordException = current as GemBox.Pdf.Security.InvalidPdfPasswordException;
                if (passwordException != null) return passwordException;
            }
            return null;
        }

        private static WebException FindWebException(Exception exception) {
            for (Exception current = exception; current != null; current = current.InnerException) {
                WebException webEx = current as WebException;
                if (webEx != null) return webEx;
            }
            return null;
        }

        /// <summary>
        /// currentDocumentFailed selects the wording: true when the signed file was lost during
        /// upload, false when the document was never processed.
        /// </summary>
        private static void ShowSolviVoConnectionError(string fileName, WebException exception, bool currentDocumentFailed) {
            string message;
            if (currentDocumentFailed) {
                message = "Connection to SolviVo has been lost.\n\n" +
                    "The signed document could not be uploaded:\n" +
                    fileName + "\n\n" +
                    "The remaining documents have been left in the queue.\n\n" +
                    "Reason:\n" + GetInnermostMessage(exception);
            } else {
                message = "Unable to connect to SolviVo.\n\n" +
                    "The document was not processed:\n" +
                    fileName + "\n\n" +
                    "This document and the remaining documents have been left in the queue.\n\n" +
                    "Reason:\n" + GetInnermostMessage(exception);
            }

            ShowDocumentError("SolviVo connection error", message);
        }

        private static bool HasValidPdfHeader(string file) {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return false;

            // Don't use File.ReadLines(): malformed/non-PDF files can contain extremely long lines
            // and can throw an OutOfMemoryException before a normal catch block is reached.
            byte[] buffer = new byte[1024];
            try {
                // FileShare.ReadWrite lets the header be read while another process holds the file
                // open.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    // An empty file has no header and is rejected.
                    if (read <= 0) return false;

                    string header = Encoding.ASCII.GetString(buffer, 0, read);
                    return header.IndexOf("%PDF-", StringComparison.Ordinal) >= 0;
                }
            } catch (Exception ex) {
                log.Error(ex, "Unable to read PDF header from file {0}", file);
                return false;
            }
        }

        /// <summary>
        /// The innermost exception usually holds the concrete cause, so its message is shown to the
        /// user; a null exception gives an empty string.
        /// </summary>
        private static string GetInnermostMessage(Exception exception) {
            if (exception == null) return string.Empty;
            Exception current = exception;
            while (current.InnerException != null) current = current.InnerException;
            return current.Message;
        }

        /// <summary>
        /// Blocks the worker until the user closes the box, so errors appear one at a time.
        /// </summary>
        private static void ShowDocumentError(string title, string message) {
            Program.mainForm.Invoke((MethodInvoker)delegate {
                MessageBox.Show(Program.mainForm, message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            });
        }

        /// <summary>
        /// Deletion failures are only logged, so cleanup never aborts the batch.
        /// </summary>
        private static void TryDeleteFile(string path) {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            try {
                File.Delete(path);
            } catch (Exception ex) {
                log.Warn(ex, "Unable to delete temporary file {0}", path);
            }
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            alert.Message = resources.GetString("InProgressPleaseWait") + " " + e.ProgressPercentage.ToString() + "%";
            alert.ProgressValue = e.ProgressPercentage;
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (alert != null)
                alert.Close();
            Program.mainForm.UpdateQueueControls();
        }

        private void buttonCancelWorker_Click(object sender, EventArgs e)
        {
            if (backgroundWorker.WorkerSupportsCancellation)
            {
                backgroundWorker.CancelAsync();
                // Cancellation is cooperative: the current document finishes its step before the
                // worker sees CancellationPending.
                alert.Close();
            }
        }

        public string getDstPath()
        {
            if(targetFolderLD.Path != null)
                return targetFolderLD.Path;
            return "";
        }

        public bool isBusy()
        {
            return backgroundWorker.IsBusy;
        }

        public bool isCertificate()
        {
            // Empty string means no certificate chosen; a null name would throw here.
            return !CertificateName.Equals("");
        }

        public bool isTargetFolderLD()
        {
            return targetFolderLD != null;
        }

        internal void setTargetFolderLD(LDFolder targetFolder)
        {
            targetFolderLD = targetFolder;
        }

        public void sign()
        {
            // Calls while a batch runs are ignored, which keeps the single temp file and alert
            // form to one batch.
            if (!backgroundWorker.IsBusy)
            {
                alert = new AlertForm();
                alert.Canceled += new System.EventHandler<EventArgs>(buttonCancelWorker_Click);
                alert.Show();
                // Handlers are removed before being added so repeated calls never attach them
                // twice; removal matches because delegates to the same instance method compare
                // equal.
                backgroundWorker.DoWork -= new DoWorkEventHandler(backgroundWorker_DoWork);
                backgroundWorker.ProgressChanged -= new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
                backgroundWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
                backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWork);
                backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(backgroundWorker_ProgressChanged);
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
                backgroundWorker.RunWorkerAsync();
                Program.mainForm.UpdateQueueControls();
            }
        }

        public string Pin
        {
            get { return pin; }
            set { pin = value; }
        }

        public string CertificateName
        {
            get { return certificateName; }
            set { certificateName = value; }
        }

        public bool UseLocalCertificate
        {
            get { return useLocalCertificate; }
            set { useLocalCertificate = value; }
        }

        public string SubjectCN { get; set; }
    }
}
