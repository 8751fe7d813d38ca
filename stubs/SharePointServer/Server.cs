// Stand-in SharePoint server for trying and testing SPWarmUp: it serves the webs listed in a sites
// file, one "<server relative url> <status> <title>" a line, on 127.0.0.1: their pages, and the
// REST API calls of the client stand-in (_api/web and _api/web/webs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace SharePointServer
{
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<SiteEntry> _sites = new List<SiteEntry>();

        private class SiteEntry
        {
            public string Key;
            public string ServerRelativeUrl;
            public int Status;
            public string Title;
        }

        public Server(int port, string sitesFile)
        {
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");

            foreach (string line in File.ReadAllLines(sitesFile))
            {
                string[] parts = line.Trim().Split(' ', 3);
                if (parts.Length < 3)
                    continue;

                _sites.Add(new SiteEntry
                {
                    Key = parts[0].TrimEnd('/'),
                    ServerRelativeUrl = parts[0],
                    Status = int.Parse(parts[1]),
                    Title = parts[2]
                });
            }
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args[1]);
            ManualResetEvent stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };

            server.Start();
            Console.WriteLine("Listening on http://127.0.0.1:{0}/, Ctrl+C to stop", args[0]);
            stopped.WaitOne();
            server.Stop();
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimEnd('/');
                int status = Answer(path, out string body, out string contentType);

                Console.WriteLine("{0} {1} {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, status);

                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = contentType;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private int Answer(string path, out string body, out string contentType)
        {
            contentType = "application/json";

            if (path.EndsWith("/_api/web/webs"))
            {
                SiteEntry web = Find(path.Substring(0, path.Length - "/_api/web/webs".Length));
                if (web != null && web.Status == 200)
                {
                    var subsites = _sites
                        .Where(s => s.Key.StartsWith(web.Key + "/") && s.Key.IndexOf('/', web.Key.Length + 1) < 0)
                        .Select(s => new { s.ServerRelativeUrl, s.Title });
                    body = JsonSerializer.Serialize(new { value = subsites });
                    return 200;
                }
                body = "";
                return web == null ? 404 : web.Status;
            }

            if (path.EndsWith("/_api/web"))
            {
                SiteEntry web = Find(path.Substring(0, path.Length - "/_api/web".Length));
                body = web == null ? "" : JsonSerializer.Serialize(new { web.ServerRelativeUrl, web.Title });
                return web == null ? 404 : 200;
            }

            // Only paths listed exactly in the sites file get a page here, and any other path
            // under a web gives 404, whereas a real SharePoint server also serves the pages stored
            // inside a web.
            SiteEntry page = Find(path);
            contentType = "text/html";
            body = page == null ? "" : "<html><head><title>" + WebUtility.HtmlEncode(page.Title) + "</title></head><body></body></html>";
            return page == null ? 404 : page.Status;
        }

        private SiteEntry Find(string key)
        {
            return _sites.FirstOrDefault(s => s.Key == key);
        }
    }
}
