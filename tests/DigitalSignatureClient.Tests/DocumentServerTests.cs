using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using LDOfficeCore.bean;
using LDOfficeCore.logic;
using LDOfficeCore.util;
using Xunit;

namespace DigitalSignatureClient.Tests
{
    /// <summary>A document server stand-in on a free loopback port, with its own data folder.</summary>
    internal sealed class RunningServer : IDisposable
    {
        internal const string Key = "TEST-KEY";
        internal readonly string Url;
        internal readonly string Data;
        private readonly DocumentServer.Server server;

        internal RunningServer(params string[] features) : this(null, null, features) { }

        /// <summary>A new server on a free port, or one restarted at the URL on that data.</summary>
        internal RunningServer(string url, string data, params string[] features)
        {
            if (url == null)
            {
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
                probe.Stop();
                data = TestEnvironment.NewFolder("server");
                Directory.CreateDirectory(Path.Combine(data, "Contratti"));
                File.WriteAllText(Path.Combine(data, "Contratti", "old.pdf"), "%PDF-1.4 old");
            }
            Url = url;
            Data = data;
            server = new DocumentServer.Server(Url, Data, Key, features);
            server.Start();
        }

        internal LDAccount Account(string key = Key)
        {
            return new LDAccount(Url, key, "it");
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class DocumentServerTests
    {
        public DocumentServerTests() { TestEnvironment.Init(); }

        private static MemoryStream Content(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        private static string Download(DocumentLogic logic, long id)
        {
            MemoryStream content = new MemoryStream();
            logic.GetDocumentContent(id, content, false);
            return Encoding.UTF8.GetString(content.ToArray());
        }

        [Fact]
        public void DocumentsAreCreatedFoundReplacedAndMarkedSigned()
        {
            using (RunningServer server = new RunningServer("Feature_100"))
            {
                DocumentLogic logic = new DocumentLogic(server.Account());
                SessionManager.GetInstance(server.Account()).ForceLogin();
                Assert.True(logic.isFeatureEnabled("Feature_100"));
                Assert.False(logic.isFeatureEnabled("Feature_200"));
                const long folder = 2; // the data folder is 1, its sub-folder Contratti 2
                Assert.Equal("/Contratti", logic.GetFolderPath(folder));

                Assert.False(logic.DocumentExist(folder, "new.pdf"));
                long id = logic.CreateDocumentSimple(folder, "new.pdf", "it", Content("first"));
                Assert.True(logic.DocumentExist(folder, "new.pdf"));
                Assert.Equal(id, logic.GetDocumentID(folder, "new.pdf"));
                Assert.Equal("first", File.ReadAllText(Path.Combine(server.Data, "Contratti", "new.pdf")));

                Assert.Throws<LDServerException>(() => logic.Checkin(id, "new.pdf", Content("no checkout")));
                logic.Checkout(id);
                logic.Checkin(id, "new.pdf", Content("signed"));
                Assert.Equal("signed", Download(logic, id));

                logic.MarkDocumentSigned(id, "CN=Mario Rossi");
                using (WebClient client = new WebClient())
                {
                    client.Headers["X-Api-Key"] = RunningServer.Key;
                    Assert.Equal("CN=Mario Rossi", client.DownloadString(server.Url + "document/signed?id=" + id));
                }
                Assert.Throws<LDServerException>(() => logic.CreateDocumentSimple(folder, "new.pdf", "it", Content("twice")));
            }
        }

        [Fact]
        public void WrongKeyIsRefusedAndStoppedServerGivesWebException()
        {
            LDAccount account;
            using (RunningServer server = new RunningServer())
            {
                LDServerException refused = Assert.Throws<LDServerException>(() => SessionManager.GetInstance(server.Account("WRONG")).ForceLogin());
                Assert.Contains("API key", refused.Message);
                account = server.Account();
            }
            Assert.Throws<WebException>(() => new DocumentLogic(account).GetFolderPath(1));
            Assert.Throws<WebException>(() => SessionManager.GetInstance(account).ForceLogin());
        }

        [Fact]
        public void ApiKeyEncryptionRoundTripsAndRefusesAWrongPassword()
        {
            string encrypted = Crypt.EncryptString("KEY-123", "password");
            Assert.NotEqual("KEY-123", encrypted);
            Assert.Equal("KEY-123", Crypt.DecryptString(encrypted, "password"));
            Assert.Throws<CryptographicException>(() => Crypt.DecryptString(encrypted, "other"));
        }
    }
}
