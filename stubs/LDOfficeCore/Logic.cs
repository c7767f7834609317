// Stand-in for the maker's LDOfficeCore client library: the requests to the document server
// (stubs/DocumentServer). Each request carries the account's API key. A server that can't be
// reached gives WebException; a request the server refuses throws with the server's message.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using LDOfficeCore.bean;
using LDOfficeCore.Document;

namespace LDOfficeCore.logic
{
    public class LDServerException : Exception
    {
        public LDServerException(string message) : base(message) { }
    }

    internal sealed class ServerClient
    {
        private readonly LDAccount account;

        internal ServerClient(LDAccount account) { this.account = account; }

        internal byte[] Send(string method, string path, Stream body = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(account.Url.TrimEnd('/') + "/" + path);
            request.Method = method;
            request.Timeout = 15000;
            request.Headers["X-Api-Key"] = account.ApiKey ?? string.Empty;
            if (method == "POST")
            {
                using (Stream output = request.GetRequestStream())
                    if (body != null) body.CopyTo(output);
            }
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (MemoryStream content = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(content);
                    return content.ToArray();
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse refused)
            {
                using (StreamReader reader = new StreamReader(refused.GetResponseStream(), Encoding.UTF8))
                    throw new LDServerException(reader.ReadToEnd());
            }
        }

        internal string Text(string method, string path, Stream body = null)
        {
            return Encoding.UTF8.GetString(Send(method, path, body));
        }

        internal static string Query(string name, object value)
        {
            return name + "=" + Uri.EscapeDataString(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>Documents as the server lists them: one "id TAB folderId TAB name" a line.</summary>
        internal List<WSDocument> Documents(string query)
        {
            List<WSDocument> result = new List<WSDocument>();
            foreach (string line in Text("GET", "documents?" + query).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('\t');
                result.Add(new WSDocument { id = long.Parse(parts[0]), folderId = long.Parse(parts[1]), fileName = parts[2] });
            }
            return result;
        }

        /// <summary>Folders as the server lists them: one "id TAB path" a line.</summary>
        internal List<LDFolder> Folders()
        {
            List<LDFolder> result = new List<LDFolder>();
            foreach (string line in Text("GET", "folders").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('\t');
                result.Add(new LDFolder { ID = long.Parse(parts[0]), Path = parts[1] });
            }
            return result;
        }
    }

    public class SessionManager
    {
        private static readonly Dictionary<string, SessionManager> instances = new Dictionary<string, SessionManager>();
        private readonly ServerClient client;

        private SessionManager(LDAccount account) { client = new ServerClient(account); }

        public string SessionId { get; private set; }

        public static SessionManager GetInstance(LDAccount account)
        {
            string key = account.Url + "\n" + account.ApiKey;
            lock (instances)
            {
                if (!instances.TryGetValue(key, out SessionManager manager))
                    instances[key] = manager = new SessionManager(account);
                return manager;
            }
        }

        /// <summary>Opens a new session on the server.</summary>
        public void ForceLogin()
        {
            SessionId = client.Text("POST", "session");
        }
    }

    public class DocumentLogic
    {
        private readonly ServerClient client;

        /// <summary>Contacts nothing: the first request does.</summary>
        public DocumentLogic(LDAccount account) { client = new ServerClient(account); }

        public void GetDocumentContent(long documentId, Stream output, bool checkout)
        {
            if (checkout) Checkout(documentId);
            byte[] content = client.Send("GET", "document/content?" + ServerClient.Query("id", documentId));
            output.Write(content, 0, content.Length);
        }

        public bool isFeatureEnabled(string feature)
        {
            return client.Text("GET", "feature?" + ServerClient.Query("name", feature)) == "true";
        }

        public string GetFolderPath(long folderId)
        {
            return client.Text("GET", "folder/path?" + ServerClient.Query("id", folderId));
        }

        public void Checkout(long documentId)
        {
            client.Send("POST", "document/checkout?" + ServerClient.Query("id", documentId));
        }

        public void Checkin(long documentId, string fileName, Stream content)
        {
            client.Send("POST", "document/checkin?" + ServerClient.Query("id", documentId) + "&" + ServerClient.Query("name", fileName), content);
        }

        public void MarkDocumentSigned(long documentId, string value)
        {
            client.Send("POST", "document/signed?" + ServerClient.Query("id", documentId), new MemoryStream(Encoding.UTF8.GetBytes(value ?? string.Empty)));
        }

        public bool DocumentExist(long folderId, string fileName)
        {
            return client.Documents(ServerClient.Query("folder", folderId) + "&" + ServerClient.Query("name", fileName)).Count > 0;
        }

        public long CreateDocumentSimple(long folderId, string fileName, string language, Stream content)
        {
            return long.Parse(client.Text("POST", "document/create?" + ServerClient.Query("folder", folderId) + "&" +
                ServerClient.Query("name", fileName) + "&" + ServerClient.Query("language", language), content));
        }

        public long GetDocumentID(long folderId, string fileName)
        {
            List<WSDocument> found = client.Documents(ServerClient.Query("folder", folderId) + "&" + ServerClient.Query("name", fileName));
            if (found.Count == 0) throw new LDServerException("Document not found: " + fileName);
            return found[0].id;
        }
    }
}
