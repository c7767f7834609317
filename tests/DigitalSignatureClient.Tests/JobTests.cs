using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using com.solvivo;
using com.solvivo.gui.form;
using LDOfficeCore.bean;
using LDOfficeCore.form;
using Xunit;

namespace DigitalSignatureClient.Tests
{
    /// <summary>
    /// The main window's jobs end to end: the main window and SignManager as Program joins them,
    /// the document server stand-in, and a certificate in the user's store.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each Fact, so TestEnvironment.Init runs
        /// ahead of every test here.
        /// </summary>
        public JobTests() { TestEnvironment.Init(); }

        /// <summary>Accepts the store certificate, and picks /Contratti as the destination.</summary>
        internal static bool UserChoices(Form form)
        {
            // Uses TestEnvironment.SignerName, the certificate in the user's store. Token tests
            // call the two-argument overload with SoftHsmToken.SignerName instead.
            return UserChoices(form, TestEnvironment.SignerName);
        }

        /// <summary>Accepts the signer's certificate, with the token's PIN where it asks for one.</summary>
        internal static bool UserChoices(Form form, string signer)
        {
            // The form's controls are private fields, so UiSession.FindField reaches them by
            // reflection. The certificate is picked by the first list item whose text contains the
            // signer's name. If no item matches, the method returns false and leaves the form as
            // it is.
            if (form is CertificateSelectForm)
            {
                ListBox list = (ListBox)UiSession.FindField(form.GetType(), "certificateListBox").GetValue(form);
                TextBox pin = (TextBox)UiSession.FindField(form.GetType(), "textBoxPin").GetValue(form);
                int index = list.Items.Cast<object>().ToList().FindIndex(item => item.ToString().Contains(signer));
                if (index < 0) return false;
                // The selection and PIN are set through BeginInvoke so that they run on the form's
                // own thread, not on the test's. The PIN goes in only when textBoxPin is enabled.
                form.BeginInvoke(new Action(() =>
                {
                    list.SelectedIndex = index;
                    if (pin.Enabled) pin.Text = SoftHsmToken.Pin;
                }));
                UiSession.Click(form, "buttonAccept");
                return true;
            }
            if (form is TreeForm)
            {
                TreeView tree = (TreeView)UiSession.FindField(form.GetType(), "tree").GetValue(form);
                // Searches only the second level of the tree, the children of each root node, for
                // the node whose LDFolder tag has the path "/Contratti". A matching node at the
                // root itself would not be found, and then the method returns false.
                TreeNode node = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>()).FirstOrDefault(n => ((LDFolder)n.Tag).Path == "/Contratti");
                if (node == null) return false;
                form.BeginInvoke(new Action(() => tree.SelectedNode = node));
                UiSession.Click(form, "okButton");
                return true;
            }
            // Any other form gets false, the same answer the method gives when the wanted
            // certificate or folder is missing.
            return false;
        }

        /// <summary>
        /// Reads document/signed for the id straight from the server with the test key, outside the
        /// program's own client. The assertion therefore sees what the program posted for that
        /// document.
        /// </summary>
        internal static string SignedMark(RunningServer server, long id)
        {
            using (WebClient client = new WebClient())
            {
                client.Headers["X-Api-Key"] = RunningServer.Key;
                return client.DownloadString(server.Url + "document/signed?id=" + id);
            }
        }

        /// <summary>
        /// A job counts as over only when SignManager reports it is not busy and no AlertForm is
        /// visible. Checking only one of the two could end the wait while the other is still
        /// active.
        /// </summary>
        private static bool Idle()
        {
            return !Program.signManager.isBusy() && !Application.OpenForms.OfType<BackgroundWorkerDemo.AlertForm>().Any(f => f.Visible);
        }

        [Fact]
        public void DroppedFilesAreSignedAndStoredThenOverwrittenOnRequest()
        {
            using (RunningServer server = new RunningServer("Feature_100"))
            using (UiSession ui = new UiSession(server))
            {
                string folder = TestEnvironment.NewFolder("drop");
                File.Copy(TestPdf.Create(1), Path.Combine(folder, "b.pdf"));
                string a = Path.Combine(TestEnvironment.NewFolder("drop"), "a.pdf");
                File.Copy(TestPdf.Create(1), a);
                // note.txt is written in the parent of the dropped folder, so dropping the folder
                // does not pick it up. It reaches the program only as a file dropped on its own.
                string notPdf = Path.Combine(folder, "..", "note.txt");
                File.WriteAllText(notPdf, "text");
                string noHeader = Path.Combine(TestEnvironment.NewFolder("drop"), "fake.pdf");
                File.WriteAllText(noHeader, "not a pdf");
                ui.Pilot = UserChoices;

                ui.Drop(a, folder, notPdf, noHeader);
                // The queue in MainForm.filePaths must be empty and Idle true, not just three rows
                // present, so the later assertions see a finished job.
                Assert.True(ui.WaitFor(() => MainForm.filePaths.Count == 0 && ui.Rows().Count == 3 && Idle()));
                Assert.Contains(ui.Messages, m => m.Contains("Sono consentiti solo documenti PDF"));
                Assert.Contains(ui.Messages, m => m.Contains("does not contain a valid PDF header"));
                Assert.Equal(new[] { "Aggiunto /Contratti/a.pdf", "Aggiunto /Contratti/b.pdf", "Errore /Contratti/fake.pdf" }, ui.Rows().OrderBy(r => r));
                TestPdf.VerifySignature(File.ReadAllBytes(Path.Combine(server.Data, "Contratti", "a.pdf")));
                Assert.False(File.Exists(Path.Combine(server.Data, "Contratti", "fake.pdf")));
                Assert.Contains("CN=" + TestEnvironment.SignerName, SignedMark(server, 4));

                // A second drop asks about the certificate and the destination, then about the
                // document already on the server: No keeps it, Yes replaces it.
                ui.Answer = text => text.Contains("Vuoi sovrascriverlo") ? "Yes" : "No";
                // No to the certificate and path questions keeps the earlier choices. Yes to the
                // overwrite question turns the fourth row into "Aggiornato".
                ui.Drop(a);
                Assert.True(ui.WaitFor(() => ui.Rows().Count == 4 && Idle()));
                Assert.Equal("Aggiornato /Contratti/a.pdf", ui.Rows().Last());
                Assert.Contains(ui.Messages, m => m.Contains("Vuoi selezionare un altro certificato"));
                Assert.Contains(ui.Messages, m => m.Contains("Vuoi selezionare un altro percorso"));

                // With every answer No, the existing a.pdf is kept and the fifth row reads
                // "Saltato".
                ui.Answer = text => "No";
                ui.Drop(a);
                Assert.True(ui.WaitFor(() => ui.Rows().Count == 5 && Idle()));
                Assert.Equal("Saltato /Contratti/a.pdf", ui.Rows().Last());
            }
        }

        [Fact]
        public void SearchedDocumentsAreSignedAndCheckedInOverTheSameDocuments()
        {
            // This server is started and stopped only to obtain a free URL and a seeded data
            // folder. The two PDFs are copied into Contratti while it is down, and the second
            // server below is started on the same URL and data.
            RunningServer first = new RunningServer();
            first.Dispose();
            File.Copy(TestPdf.Create(1), Path.Combine(first.Data, "Contratti", "offerta.pdf"));
            File.Copy(TestPdf.Create(1), Path.Combine(first.Data, "Contratti", "ordine.pdf"));
            // The server reads its data folder when it starts.
            using (RunningServer server = new RunningServer(first.Url, first.Data, "Feature_100"))
            {
                using (UiSession ui = new UiSession(server))
                {
                    // The pilot lambda captures this variable, so setting it to "ordine" further
                    // down changes what the second search types.
                    string query = "offerta";
                    ui.Pilot = form =>
                    {
                        if (form is ExplorerForm)
                        {
                            TextBox search = (TextBox)UiSession.FindField(form.GetType(), "searchBox").GetValue(form);
                            ListView documents = (ListView)UiSession.FindField(form.GetType(), "documents").GetValue(form);
                            // Types the query, runs the search, selects the first listed document
                            // and confirms, all in one call on the form's thread. The first item
                            // is taken, so the query must match the intended document first.
                            form.BeginInvoke(new Action(() =>
                            {
                                search.Text = query;
                                ((Button)UiSession.FindField(form.GetType(), "searchButton").GetValue(form)).PerformClick();
                                documents.Items[0].Selected = true;
                                ((Button)UiSession.FindField(form.GetType(), "okButton").GetValue(form)).PerformClick();
                            }));
                            return true;
                        }
                        // Every other form goes to UserChoices with the token's signer, so only
                        // the token's certificate can be accepted.
                        return UserChoices(form, SoftHsmToken.SignerName);
                    };
                    // Search takes the token's certificates only: it signs through the smart card branch.
                    SoftHsmToken.UseAsCustomLibrary();
                    ui.Post(() => TestEnvironment.Call(ui.Form, "searchToolStripMenuItem_Click", ui.Form, EventArgs.Empty));
                    // On failure, the assertion message joins the messages and rows seen so far,
                    // to show where the job stopped.
                    Assert.True(ui.WaitFor(() => ui.Rows().Count == 1 && Idle()), string.Join("|", ui.Messages) + string.Join("|", ui.Rows()));
                    Assert.StartsWith("Aggiornato /", ui.Rows()[0]);
                    Assert.Equal(SoftHsmToken.Certificate, TestPdf.VerifySignature(File.ReadAllBytes(Path.Combine(server.Data, "Contratti", "offerta.pdf"))));
                    // The document's id is looked up through Program.documentLogic by folder and
                    // name, then its signed mark must name the token's signer.
                    Assert.Contains("CN=" + SoftHsmToken.SignerName, SignedMark(server, Program.documentLogic.GetDocumentID(2, "offerta.pdf")));

                    // With the store certificate chosen before, Yes to changing it waits for the
                    // token's certificate before anything is signed.
                    Program.signManager.CertificateName = com.solvivo.signature.LogicalCertificateStore.getCertificates.First(n => n.Contains(TestEnvironment.SignerName));
                    Program.signManager.UseLocalCertificate = true;
                    query = "ordine";
                    // Yes goes only to the certificate question. Every other message box gets
                    // "OK".
                    ui.Answer = text => text.Contains("Vuoi selezionare un altro certificato") ? "Yes" : "OK";
                    ui.Post(() => TestEnvironment.Call(ui.Form, "searchToolStripMenuItem_Click", ui.Form, EventArgs.Empty));
                    Assert.True(ui.WaitFor(() => ui.Rows().Count == 2 && Idle()), string.Join("|", ui.Messages) + string.Join("|", ui.Rows()));
                    Assert.Equal(SoftHsmToken.Certificate, TestPdf.VerifySignature(File.ReadAllBytes(Path.Combine(server.Data, "Contratti", "ordine.pdf"))));
                }
            }
        }

        [Fact]
        public void QueueStaysWhileTheServerIsDownAndRetrySignsIt()
        {
            // Not in a using block: the test disposes this server in the middle of the run to make
            // it unreachable.
            RunningServer server = new RunningServer("Feature_100");
            string url = server.Url;
            using (UiSession ui = new UiSession(server))
            {
                ui.Pilot = UserChoices;
                string a = Path.Combine(TestEnvironment.NewFolder("queue"), "a.pdf");
                File.Copy(TestPdf.Create(1), a);
                ui.Drop(a);
                // This first drop succeeds while the server is up, so the certificate and
                // destination are chosen before the outage.
                Assert.True(ui.WaitFor(() => ui.Rows().Count == 1 && Idle()));
                server.Dispose();

                // Server down before the document: it stays queued, and Retry can't reconnect.
                ui.Answer = text => "No";
                // With the server gone, the document fails to connect and stays as the one entry
                // in MainForm.filePaths, instead of being dropped.
                ui.Drop(a);
                Assert.True(ui.WaitFor(() => ui.Messages.Any(m => m.Contains("Unable to connect to SolviVo")) && Idle()), string.Join("|", ui.Messages));
                Assert.Single(MainForm.filePaths);
                Assert.True(ui.WaitFor(() => TestEnvironment.Field<ToolStripButton>(ui.Form, "retryQueueButton").Enabled));
                // Retry is called through its private handler. With the server still down it
                // reports "Unable to reconnect" and the queue keeps its one entry.
                ui.Post(() => TestEnvironment.Call(ui.Form, "retryQueueButton_Click", ui.Form, EventArgs.Empty));
                Assert.True(ui.WaitFor(() => ui.Messages.Any(m => m.Contains("Unable to reconnect")) && Idle()), string.Join("|", ui.Messages));
                Assert.Single(MainForm.filePaths);

                // The && chain calls Close only for a QueueForm whose list holds a's path. Close
                // returns true, so the pilot reports that form as handled.
                ui.Pilot = form => form is QueueForm && ((ListBox)UiSession.FindField(typeof(QueueForm), "queueListBox").GetValue(form)).Items.Contains(a) && Close(form);
                ui.Post(() => TestEnvironment.Call(ui.Form, "showQueueButton_Click", ui.Form, EventArgs.Empty));
                // Waits until no QueueForm is open, so the queue window is closed before the retry
                // that follows.
                Assert.True(ui.WaitFor(() => !Application.OpenForms.OfType<QueueForm>().Any()));

                // Restarts on the same URL and data folder, so the program reaches it at the
                // address it already holds, and a.pdf from the first drop is still there.
                using (RunningServer again = new RunningServer(url, server.Data, "Feature_100"))
                {
                    ui.Answer = text => "Yes";
                    // Yes to every question lets the retried document replace the stored a.pdf.
                    // That is why the last row starts with "Aggiornato" and the queue ends empty.
                    ui.Post(() => TestEnvironment.Call(ui.Form, "retryQueueButton_Click", ui.Form, EventArgs.Empty));
                    Assert.True(ui.WaitFor(() => MainForm.filePaths.Count == 0 && Idle() && ui.Rows().Last().StartsWith("Aggiornato")));
                }
            }
        }

        /// <summary>
        /// Closes the form on its own thread through BeginInvoke and returns true, so the call can
        /// end a pilot's &amp;&amp; chain.
        /// </summary>
        private static bool Close(Form form)
        {
            form.BeginInvoke(new Action(form.Close));
            return true;
        }

        [Fact]
        public void DisabledFeatureSignsNothing()
        {
            // Started without "Feature_100", the feature the other signing tests pass. The drop
            // must then stop at the "not enabled" message with no rows and no file stored.
            using (RunningServer server = new RunningServer())
            using (UiSession ui = new UiSession(server))
            {
                ui.Pilot = UserChoices;
                string a = Path.Combine(TestEnvironment.NewFolder("feature"), "a.pdf");
                File.Copy(TestPdf.Create(1), a);
                ui.Drop(a);
                Assert.True(ui.WaitFor(() => ui.Messages.Any(m => m.Contains("Il DSC non è abilitato per l'utente"))));
                Assert.Empty(ui.Rows());
                Assert.False(File.Exists(Path.Combine(server.Data, "Contratti", "a.pdf")));
            }
        }

        [Fact]
        public void ServerConfigurationChangesTheServerTheNextSigningUses()
        {
            // Two servers run at once. The window starts on the first one, and the test switches
            // the settings to the second.
            using (RunningServer first = new RunningServer("Feature_100"))
            using (RunningServer second = new RunningServer("Feature_100"))
            using (UiSession ui = new UiSession(first))
            {
                ServerConfigurationForm config = null;
                ui.Pilot = form =>
                {
                    // The settings form gets an invalid host and a click on OK. Other forms go to
                    // UserChoices.
                    if (!(form is ServerConfigurationForm)) return UserChoices(form);
                    config = (ServerConfigurationForm)form;
                    form.BeginInvoke(new Action(() => ((TextBox)UiSession.FindField(form.GetType(), "textBoxHost").GetValue(form)).Text = "not a url"));
                    UiSession.Click(form, "buttonOK");
                    return true;
                };
                ui.Post(() => TestEnvironment.Call(ui.Form, "mServerConfigurationMenuItem_Click", ui.Form, EventArgs.Empty));
                // Waits for the invalid-URL warning to have been shown and for no MessageBoxForm
                // to remain open.
                Assert.True(ui.WaitFor(() => ui.Messages.Any(m => m.Contains("L'URL non è corretto")) && !Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm")));
                // The warning answered, the window stays open with what was typed.
                Assert.False(ui.WaitFor(() => !config.Visible, 2));
                TextBox host = (TextBox)UiSession.FindField(config.GetType(), "textBoxHost").GetValue(config);
                Assert.Equal("not a url", ui.Read(() => host.Text));
                Assert.Equal(first.Url, ValreVik.config.DSCConfigXML.Instance.Uri);
                ui.Post(() => host.Text = second.Url);
                // The test clicks OK directly, once the valid URL is in place, instead of going
                // through the pilot.
                UiSession.Click(config, "buttonOK");
                // After a valid OK, the window hides, the Uri changes and the config file on disk
                // holds the new URL.
                Assert.True(ui.WaitFor(() => ValreVik.config.DSCConfigXML.Instance.Uri == second.Url && !config.Visible));
                Assert.Contains(second.Url, File.ReadAllText(ValreVik.config.DSCConfigXML.Instance.configFilename));

                string a = Path.Combine(TestEnvironment.NewFolder("config"), "a.pdf");
                File.Copy(TestPdf.Create(1), a);
                ui.Drop(a);
                Assert.True(ui.WaitFor(() => ui.Rows().Count == 1 && Idle()));
                // The next drop must land in the second server's data folder and not in the
                // first's.
                Assert.True(File.Exists(Path.Combine(second.Data, "Contratti", "a.pdf")));
                Assert.False(File.Exists(Path.Combine(first.Data, "Contratti", "a.pdf")));
            }
        }

        [Fact]
        public void AboutOpensAndExitEndsTheProgram()
        {
            using (RunningServer server = new RunningServer())
            using (UiSession ui = new UiSession(server))
            {
                ui.Post(() => TestEnvironment.Call(ui.Form, "mAboutMenuItem_Click", ui.Form, EventArgs.Empty));
                Assert.True(ui.WaitFor(() => Application.OpenForms.OfType<LDAboutBox>().Any(f => f.Visible)));
                ui.Post(() => TestEnvironment.Call(ui.Form, "exitToolStripMenuItem_Click", ui.Form, EventArgs.Empty));
                // Exit is checked by the main form being disposed within the 10000 ms timeout of
                // SpinUntil.
                Assert.True(SpinWait.SpinUntil(() => ui.Form.IsDisposed, 10000));
            }
        }
    }
}
