using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using com.solvivo;
using com.solvivo.gui.form;
using LDOfficeCore.logic;
using ValreVik.config;

namespace DigitalSignatureClient.Tests
{
    /// <summary>
    /// Runs the main window on its own UI thread as Program does, against a document server
    /// stand-in, and answers the windows it opens as a user would: Pilot picks the action for
    /// each new window; message boxes are recorded and answered with Answer.
    /// </summary>
    internal sealed class UiSession : IDisposable
    {
        internal readonly List<string> Messages = new List<string>();
        internal Func<Form, bool> Pilot = form => false;
        internal Func<string, string> Answer = text => "OK";
        internal MainForm Form;
        private System.Windows.Forms.Timer timer;
        private readonly HashSet<Form> handled = new HashSet<Form>();
        private readonly Dictionary<Form, int> seen = new Dictionary<Form, int>();

        internal UiSession(RunningServer server)
        {
            TestEnvironment.Init();
            DSCConfigXML.Instance.Uri = server.Url;
            DSCConfigXML.Instance.ApiKey = RunningServer.Key;
            Program.documentLogic = new DocumentLogic(DSCConfigXML.Instance.getAccount());
            Program.signManager.CertificateName = "";
            Program.signManager.setTargetFolderLD(null);
            MainForm.filePaths.Clear();
            UiThread.Run(() =>
            {
                Program.mainForm = Form = new MainForm();
                timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate { Steer(); };
                timer.Start();
                Form.Show();
            });
        }

        private void Steer()
        {
            handled.RemoveWhere(f => !f.Visible);
            foreach (Form gone in seen.Keys.Where(f => !f.Visible).ToList()) seen.Remove(gone);
            foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
            {
                if (open == Form || !open.Visible || handled.Contains(open)) continue;
                // A window is answered once it has been up a moment, as a user would; an answer
                // given before its modal loop runs is lost.
                seen[open] = seen.TryGetValue(open, out int ticks) ? ticks + 1 : 1;
                if (ticks < 3) continue;
                if (open.GetType().Name == "MessageBoxForm")
                {
                    handled.Add(open);
                    string text = string.Join(" ", open.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                        .Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(open)));
                    lock (Messages) Messages.Add(text);
                    string answer = Answer(text);
                    Button button = open.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == answer || open.Controls.OfType<Button>().Count() == 1);
                    open.BeginInvoke(new Action(button.PerformClick));
                }
                else if (Pilot(open)) handled.Add(open);
            }
        }

        /// <summary>Runs the action on the UI thread without waiting for the dialogs it opens.</summary>
        internal void Post(Action action)
        {
            Form.BeginInvoke(action);
        }

        internal T Read<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        internal bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (Read(condition)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>The rows of the main window's grid.</summary>
        internal List<string> Rows()
        {
            return Read(() => TestEnvironment.Field<DataGridView>(Form, "dataGridView").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToList());
        }

        internal void Drop(params string[] paths)
        {
            Post(() => TestEnvironment.Call(Form, "MainForm_DragDrop", Form,
                new DragEventArgs(new DataObject(DataFormats.FileDrop, paths), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy)));
        }

        internal static void Click(Form form, string buttonField)
        {
            Button button = (Button)FindField(form.GetType(), buttonField).GetValue(form);
            form.BeginInvoke(new Action(button.PerformClick));
        }

        internal static FieldInfo FindField(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null) return field;
            }
            return null;
        }

        public void Dispose()
        {
            // Posted, not waited for: after File > Exit no loop is left to run it.
            if (!Form.IsDisposed) Form.BeginInvoke(new Action(() => { timer.Dispose(); Form.Dispose(); }));
            MainForm.filePaths.Clear();
        }
    }
}

namespace DigitalSignatureClient.Tests
{
    /// <summary>
    /// One thread runs every window of the tests, as one program would: Mono's Windows Forms
    /// misbehave once windows have lived on several threads.
    /// </summary>
    internal static class UiThread
    {
        private static readonly Control marshal;

        static UiThread()
        {
            ManualResetEvent ready = new ManualResetEvent(false);
            Control created = null;
            Thread thread = new Thread(() =>
            {
                created = new Control();
                created.CreateControl();
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run(new ApplicationContext());
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            marshal = created;
        }

        internal static void Run(Action action)
        {
            marshal.Invoke(action);
        }
    }
}
