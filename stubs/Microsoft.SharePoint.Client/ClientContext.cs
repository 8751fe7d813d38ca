// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client), which no package
// served here provides. It holds only the members SPWarmUp calls, and loads webs and their subsite
// collections through the SharePoint server's REST API.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using System.Text.Json;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Something that ClientContext.Load queues and ExecuteQuery fills from the REST API.
    /// </summary>
    public abstract class ClientObject
    {
        internal abstract string RestPath { get; }

        internal abstract void Fill(JsonElement json);
    }

    public class Web : ClientObject
    {
        private WebCollection _webs;

        internal Web(string serverRelativeUrl)
        {
            ServerRelativeUrl = serverRelativeUrl;
        }

        public string ServerRelativeUrl { get; private set; }

        public string Title { get; private set; }

        public WebCollection Webs
        {
            get
            {
                return _webs ?? (_webs = new WebCollection(this));
            }
        }

        internal override string RestPath
        {
            get
            {
                return ServerRelativeUrl.TrimEnd('/') + "/_api/web";
            }
        }

        internal override void Fill(JsonElement json)
        {
            ServerRelativeUrl = json.GetProperty("ServerRelativeUrl").GetString();
            Title = json.GetProperty("Title").GetString();
        }
    }

    public class WebCollection : ClientObject, IEnumerable<Web>
    {
        private readonly Web _parent;
        private readonly List<Web> _webs = new List<Web>();

        internal WebCollection(Web parent)
        {
            _parent = parent;
        }

        internal override string RestPath
        {
            get
            {
                return _parent.RestPath + "/webs";
            }
        }

        internal override void Fill(JsonElement json)
        {
            _webs.Clear();

            foreach (JsonElement item in json.GetProperty("value").EnumerateArray())
            {
                Web web = new Web(null);
                web.Fill(item);
                _webs.Add(web);
            }
        }

        public IEnumerator<Web> GetEnumerator()
        {
            return _webs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ClientContext : IDisposable
    {
        private readonly string _serverRoot;
        private readonly HttpClient _client;
        private readonly List<ClientObject> _pending = new List<ClientObject>();

        public ClientContext(Uri webFullUrl)
        {
            _serverRoot = webFullUrl.GetLeftPart(UriPartial.Authority);
            Web = new Web(webFullUrl.AbsolutePath.TrimEnd('/'));

            HttpClientHandler handler = new HttpClientHandler();
            handler.UseDefaultCredentials = true;
            _client = new HttpClient(handler);
        }

        public Web Web { get; private set; }

        /// <summary>
        /// Queues the object for the next ExecuteQuery; the REST API returns every field read here,
        /// so the retrievals are not needed.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            _pending.Add(clientObject);
        }

        /// <summary>
        /// Loads every queued object; an answer other than success throws and drops the rest.
        /// </summary>
        public void ExecuteQuery()
        {
            ClientObject[] pending = _pending.ToArray();
            _pending.Clear();

            foreach (ClientObject clientObject in pending)
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, _serverRoot + clientObject.RestPath);
                request.Headers.Accept.ParseAdd("application/json;odata=nometadata");

                using (HttpResponseMessage response = _client.Send(request))
                {
                    response.EnsureSuccessStatusCode();

                    using (JsonDocument json = JsonDocument.Parse(response.Content.ReadAsStream()))
                    {
                        clientObject.Fill(json.RootElement);
                    }
                }
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
