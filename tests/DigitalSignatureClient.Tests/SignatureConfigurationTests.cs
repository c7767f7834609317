/*
 * Opens the signature settings dialog through the main window's menu handler and checks it against
 * values set beforehand on the shared DSCConfigXML. Three invalid saves must each raise a new
 * message box containing a refusal. The PKCS#11 test button is then tried with a file that is not
 * a library, and a custom image is previewed before a final save closes the dialog. A separate
 * DSCConfigXML built afterwards shows what the save wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using com.solvivo.gui.form;
using ValreVik.config;
using Xunit;

namespace DigitalSignatureClient.Tests
{
    public class SignatureConfigurationTests
    {
        public SignatureConfigurationTests() { TestEnvironment.Init(); }

        private static T Control<T>(Form form, string name)
        {
            // Reads a private control field by name, searching base types through
            // UiSession.FindField; the cast throws if the field holds another type.
            return (T)UiSession.FindField(form.GetType(), name).GetValue(form);
        }

        [Fact]
        public void SettingsLoadAreValidatedAndSavedWithTheCustomImage()
        {
            DSCConfigXML config = DSCConfigXML.Instance;
            config.ShowSignature = true;
            config.SignatureLocation = "Torino";
            config.SignaturePage = "all pages";
            SoftHsmToken.UseAsCustomLibrary();
            string image = Path.Combine(TestEnvironment.NewFolder("image"), "stamp.png");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "signature-logo.png"), image);
            using (RunningServer server = new RunningServer())
            using (UiSession ui = new UiSession(server))
            {
                ui.Post(() => TestEnvironment.Call(ui.Form, "mSignatureConfigurationMenuItem_Click", ui.Form, EventArgs.Empty));
                Assert.True(ui.WaitFor(() => Application.OpenForms.OfType<SignatureConfigurationForm>().Any(f => f.Visible)));
                SignatureConfigurationForm form = ui.Read(() => Application.OpenForms.OfType<SignatureConfigurationForm>().Single());
                Assert.Equal("Torino", ui.Read(() => Control<TextBox>(form, "textBoxLocation").Text));
                // Index 2 is the entry for "all pages"; index 0 saves as "first", and index 3 is
                // the dynamic mode refused below.
                Assert.Equal(2, ui.Read(() => Control<ComboBox>(form, "comboBoxPage").SelectedIndex));

                // The edits and the Save click are posted as one UI action. The message count
                // taken first lets the wait see only the box that this save raises.
                Action<Action, string> save = (edit, refusal) =>
                {
                    int before = ui.Messages.Count;
                    ui.Post(() => { edit(); Control<Button>(form, "buttonSave").PerformClick(); });
                    Assert.True(ui.WaitFor(() => ui.Messages.Count > before));
                    Assert.Contains(refusal, ui.Messages.Last());
                };
                // Edits accumulate on the same form: each later save first removes the previous
                // refusal's cause and then adds a new one.
                save(() => Control<ComboBox>(form, "comboBoxPage").SelectedIndex = 3, "Dynamic positioning requires document preview.");
                save(() => { Control<ComboBox>(form, "comboBoxPage").SelectedIndex = 0; Control<TextBox>(form, "textBoxExprY").Text = " "; }, "Expr. X and Expr. Y are required.");
                save(() =>
                {
                    Control<TextBox>(form, "textBoxExprY").Text = "20";
                    Control<CheckBox>(form, "checkBoxAddImage").Checked = true;
                    Control<ComboBox>(form, "comboBoxImageType").SelectedIndex = 2;
                }, "Please select a valid signature image.");

                // With the signature hidden nothing is validated: Test reports a library that does not load.
                string notALibrary = Path.Combine(TestEnvironment.NewFolder("pkcs11"), "not-a-library.so");
                // Plain text under a library's name, so loading it fails.
                File.WriteAllText(notALibrary, "text");
                int shown = ui.Messages.Count;
                ui.Post(() =>
                {
                    Control<CheckBox>(form, "checkBoxShowSignature").Checked = false;
                    Control<TextBox>(form, "textBoxPkcs11Path").Text = notALibrary;
                    Control<Button>(form, "buttonTest").PerformClick();
                });
                Assert.True(ui.WaitFor(() => ui.Messages.Count > shown));
                Assert.Contains("PKCS#11 middleware test failed.", ui.Messages.Last());
                // Shows the signature again and points to a loadable library, so the final save
                // passes validation.
                ui.Post(() =>
                {
                    Control<CheckBox>(form, "checkBoxShowSignature").Checked = true;
                    Control<TextBox>(form, "textBoxPkcs11Path").Text = SoftHsmToken.Library;
                });

                // A picked custom image is previewed, then copied into the settings folder on save.
                ui.Post(() =>
                {
                    // Puts the picked source straight into the private field and refreshes the
                    // preview, in place of the file dialog.
                    UiSession.FindField(form.GetType(), "pendingCustomImageSource").SetValue(form, image);
                    TestEnvironment.Call(form, "RefreshImagePreview");
                });
                Assert.True(ui.WaitFor(() => Control<PictureBox>(form, "pictureBoxImagePreview").Image != null));
                ui.Post(() => Control<Button>(form, "buttonSave").PerformClick());
                // The dialog hides only when the save is accepted.
                Assert.True(ui.WaitFor(() => !form.Visible));
            }
            // A separate instance made through the non-public constructor; its values are checked
            // against what the save wrote.
            DSCConfigXML read = (DSCConfigXML)Activator.CreateInstance(typeof(DSCConfigXML), true);
            Assert.Equal("first", read.SignaturePage);
            Assert.Equal("20", read.SignatureExprY);
            Assert.True(read.AddWatermarkToSignature);
            Assert.Equal(Path.GetFullPath(Path.Combine(config.ConfigPath, "signature-images", "custom-signature.png")), read.CustomSignatureImage);
            Assert.True(File.Exists(read.CustomSignatureImage));
            // Resets the shared singleton for the tests that follow.
            config.AddWatermarkToSignature = false;
            config.ShowSignature = false;
        }
    }
}
