// Stand-in for the SolviVo document server: plain HTTP on the URL given, folders and documents
// kept in a data folder (sub-folders are folders, files are documents), one API key accepted.
// Usage: DocumentServer <url> <dataFolder> <apiKey> [enabledFeature ...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace DocumentServer
{
    public sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string root;
        private readonly string apiKey;
        private readonly HashSet<string> features;
        private readonly object sync = new object();
        private readonly Dictionary<long, string> folders = new Dictionary<long, string>();
        private readonly Dictionary<long, string> documents = new Dictionary<long, string>();
        private readonly HashSet<long> checkedOut = new HashSet<long>();
        private readonly Dictionary<long, string> signedMarks = new Dictionary<long, string>();
        private long nextId = 1;

        public Server(string url, string dataFolder, string apiKey, IEnumerable<string> features)
        {
            root = Path.GetFullPath(dataFolder);
            this.apiKey = apiKey;
            this.features = new HashSet<string>(features);
            Directory.CreateDirectory(root);
            Scan(root);
            listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: DocumentServer <url> <dataFolder> <apiKey> [enabledFeature ...]");
                Environment.Exit(2);
            }
            using (Server server = new Server(args[0], args[1], args[2], args.Skip(3)))
            {
                server.Start();
                Console.WriteLine("Document server listening on " + args[0] + ", data in " + server.root);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Scan(string folder)
        {
            folders[nextId++] = folder;
            foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal)) documents[nextId++] = file;
            foreach (string sub in Directory.GetDirectories(folder).OrderBy(f => f, StringComparer.Ordinal)) Scan(sub);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            int status = 200;
            byte[] answer;
            try
            {
                if (context.Request.Headers["X-Api-Key"] != apiKey)
                {
                    status = 401;
                    answer = Encoding.UTF8.GetBytes("The API key is not valid.");
                }
                else lock (sync) answer = Answer(context.Request);
            }
            catch (Exception ex)
            {
                status = ex is KeyNotFoundException || ex is FileNotFoundException ? 404 : 409;
                answer = Encoding.UTF8.GetBytes(ex.Message);
            }
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        private byte[] Answer(HttpListenerRequest request)
        {
            string route = request.HttpMethod + " " + request.Url.AbsolutePath.Trim('/');
            Func<string, string> q = name => request.QueryString[name];
            switch (route)
            {
                case "POST session":
                    return Text(Guid.NewGuid().ToString());
                case "GET feature":
                    return Text(features.Contains(q("name")) ? "true" : "false");
                case "GET folders":
                    return Text(string.Concat(folders.Select(f => f.Key + "\t" + FolderPath(f.Value) + "\n")));
                case "GET folder/path":
                    return Text(FolderPath(Folder(q("id"))));
                case "GET documents":
                    return Text(string.Concat(documents.Where(d => Matches(d.Value, q("folder"), q("name"), q("search")))
                        .Select(d => d.Key + "\t" + FolderId(Path.GetDirectoryName(d.Value)) + "\t" + Path.GetFileName(d.Value) + "\n")));
                case "GET document/content":
                    return File.ReadAllBytes(Document(q("id")));
                case "POST document/create":
                    {
                        string name = SafeName(q("name"));
                        string file = Path.Combine(Folder(q("folder")), name);
                        if (File.Exists(file)) throw new InvalidOperationException("A document named " + name + " already exists in this folder.");
                        File.WriteAllBytes(file, Body(request));
                        documents[nextId] = file;
                        return Text((nextId++).ToString());
                    }
                case "POST document/checkout":
                    {
                        long id = long.Parse(q("id"));
                        Document(q("id"));
                        if (!checkedOut.Add(id)) throw new InvalidOperationException("The document is already checked out.");
                        return Text("");
                    }
                case "POST document/checkin":
                    {
                        long id = long.Parse(q("id"));
                        string file = Document(q("id"));
                        if (!checkedOut.Remove(id)) throw new InvalidOperationException("The document is not checked out.");
                        File.WriteAllBytes(file, Body(request));
                        return Text("");
                    }
                case "POST document/signed":
                    Document(q("id"));
                    signedMarks[long.Parse(q("id"))] = Encoding.UTF8.GetString(Body(request));
                    return Text("");
                case "GET document/signed":
                    Document(q("id"));
                    return Text(signedMarks.TryGetValue(long.Parse(q("id")), out string mark) ? mark : "");
                default:
                    throw new KeyNotFoundException("Unknown request: " + route);
            }
        }

        private bool Matches(string file, string folder, string name, string search)
        {
            if (folder != null && Path.GetDirectoryName(file) != Folder(folder)) return false;
            if (name != null && Path.GetFileName(file) != name) return false;
            return search == null || Path.GetFileName(file).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string Folder(string id)
        {
            if (!folders.TryGetValue(long.Parse(id), out string folder)) throw new KeyNotFoundException("Folder not found: " + id);
            return folder;
        }

        private string Document(string id)
        {
            if (!documents.TryGetValue(long.Parse(id), out string file) || !File.Exists(file)) throw new KeyNotFoundException("Document not found: " + id);
            return file;
        }

        private long FolderId(string folder)
        {
            return folders.First(f => f.Value == folder).Key;
        }

        private string FolderPath(string folder)
        {
            return "/" + folder.Substring(root.Length).Replace('\\', '/').Trim('/');
        }

        private static string SafeName(string name)
        {
            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name)) throw new InvalidOperationException("Invalid file name: " + name);
            return name;
        }

        private static byte[] Body(HttpListenerRequest request)
        {
            using (MemoryStream body = new MemoryStream())
            {
                request.InputStream.CopyTo(body);
                return body.ToArray();
            }
        }

        private static byte[] Text(string text)
        {
            return Encoding.UTF8.GetBytes(text);
        }
    }
}
