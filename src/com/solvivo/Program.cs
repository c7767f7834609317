/*
 * Starts the WinForms client and holds the objects the rest of the program reaches through static
 * fields. The configuration singleton is read when the class is initialized; Main then builds a
 * DocumentLogic from its account, restricts outgoing HTTPS to TLS 1.2 with a certificate check,
 * and runs MainForm until it closes. reload rebuilds DocumentLogic from the current configuration
 * and asks the form to refresh, so it must only run after Main has assigned mainForm.
 */
using com.solvivo.gui.form;
using com.solvivo.logic;
using NLog;
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using LDOfficeCore.logic;

namespace com.solvivo
{
    static class Program
    {
        public static MainForm mainForm;

        public static SignManager signManager = new SignManager();

        public static DocumentLogic documentLogic;

        /// <summary>
        /// Reading Instance here creates or loads config.xml before Main asks it for the account.
        /// </summary>
        public static ValreVik.config.DSCConfigXML dscConfigXML = ValreVik.config.DSCConfigXML.Instance;

        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Any exception escaping startup or the message loop is only logged, after which Main
            // returns and the process ends.
            try
            {
                log.Debug("Application started");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                documentLogic = new DocumentLogic(dscConfigXML.getAccount());
       
                // If the language cannot be read, the application exits before any form is
                // created.
                try
                {
                    log.Debug("Language selected: {}", dscConfigXML.Language);
                }
                catch (Exception)
                {
                    Application.Exit();
                    return;
                }
                InitiateSSLTrust();
                mainForm = new MainForm();
                Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                log.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Reloads all this stuff
        /// </summary>
        public static void reload()
        {
            documentLogic = new DocumentLogic(dscConfigXML.getAccount());
            mainForm.Reload();
        }

        public static void InitiateSSLTrust()
        {
            log.Debug("InitiateSSLTrust");
            try
            {
                // Enable the supported protocols and check the server certificates
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // Assigning SecurityProtocol replaces any other enabled protocols, and the
                // callback is added to the process-wide hook that HTTPS requests made through
                // ServicePointManager consult.
                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error disabling SSL Trust");
            }
        }

        private static bool ValidateServerCertificate(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // A certificate is accepted only when the framework reports no policy errors; a name
            // mismatch, chain error or missing certificate is logged and the connection refused.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            log.Debug("Certificate error: {}", sslPolicyErrors);
            return false;
        }
    }
}
