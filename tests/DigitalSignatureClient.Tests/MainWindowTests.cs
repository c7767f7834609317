/*
 * Checks the main window's starting state, and runs the Example program with the console captured.
 * The first test builds a MainForm on UiThread.Run and reads private controls through
 * TestEnvironment.Field. The second points HOME at a fresh folder and runs Example.Main and
 * Tutorial.DeserializeIcon, reaching Tutorial by reflection. Its finally block restores the
 * console and the current directory.
 */
using System;
using System.IO;
using System.Windows.Forms;
using com.solvivo;
using com.solvivo.gui.form;
using Xunit;

namespace DigitalSignatureClient.Tests
{
    public class MainWindowTests
    {
        public MainWindowTests() { TestEnvironment.Init(); }

        [Fact]
        public void MainWindowShowsTitleMenusAndEmptyQueue()
        {
            UiThread.Run(() =>
            {
                using (MainForm form = new MainForm())
                {
                Assert.Equal("SolviVo Digital Signature Client", form.Text);
                Assert.Equal("Documenti in coda: 0", TestEnvironment.Field<ToolStripStatusLabel>(form, "statusLabel").Text);
                Assert.False(TestEnvironment.Field<ToolStripButton>(form, "showQueueButton").Enabled);
                Assert.False(TestEnvironment.Field<ToolStripButton>(form, "retryQueueButton").Enabled);
                Assert.Equal("Aiuto", TestEnvironment.Field<ToolStripMenuItem>(form, "mHelpMenuItem").Text);
                }
            });
        }

        [Fact]
        public void ExampleListsTheFormResourcesAndTheIconSize()
        {
            string previous = Environment.CurrentDirectory;
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Environment.SetEnvironmentVariable("HOME", TestEnvironment.NewFolder("home"));
            // Creates the Desktop folder that GetFolderPath reports once HOME has changed, before
            // Example runs.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            try
            {
                // The program runs from the test assembly's folder.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                Console.SetOut(output);
                com.solvivo.tests.Example.Main();
                typeof(com.solvivo.tests.Example).Assembly.GetType("com.solvivo.tests.Tutorial").GetMethod("DeserializeIcon").Invoke(null, null);
            }
            finally
            {
                Console.SetOut(console);
                Environment.CurrentDirectory = previous;
            }
            Assert.Contains("$this.Icon", output.ToString());
            // The output must end with two lines that each hold 16.
            Assert.EndsWith("16" + Environment.NewLine + "16" + Environment.NewLine, output.ToString());
        }
    }
}
