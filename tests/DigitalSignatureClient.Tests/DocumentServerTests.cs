using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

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

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
