/*
 * Warms up SharePoint sites by requesting each one over HTTP, using the SharePoint client object
 * model to find the web tree under every site collection. Main gathers site collection URLs from
 * the command line and then from the WarmUpUrls setting, and passes the valid ones to WarmUp. For
 * each collection, WarmUp replaces the shared client context, server root and HTTP client, then
 * calls WarmUpSiteCollection. That method requests the root and walks subsites depth-first through
 * WarmUpRecursive and WarmUpWeb. Progress and errors go to the console and, when logging is
 * enabled, to a TextFileLog held in a static field.
 */
using Microsoft.SharePoint.Client;
using SPWarmUp.Properties;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace SPWarmUp
{
    public class Program
    {
        /// <summary>
        /// Null when logging is disabled, so every log write checks it first. It stays non-null
        /// even if the file could not be created; in that case its writes are ignored.
        /// </summary>
        private static TextFileLog _textFileLog;

        private static ClientContext _clientContext;
        /// <summary>
        /// Holds the scheme and authority of the current collection. Subsite server-relative URLs
        /// are appended to it to form absolute request URLs.
        /// </summary>
        private static string _serverRoot;

        private static HttpClientHandler _handler;
        private static HttpClient _client;

        /// <summary>
        /// Command-line URLs come first, then configured ones. Duplicates are not removed, so a URL
        /// given in both places is warmed twice. Any exception that escapes is reported rather than
        /// rethrown, and the finally block always closes the log.
        /// </summary>
        public static void Main(string[] args)
        {
            try
            {
                if (Settings.Default.EnableLogging)
                {
                    _textFileLog = new TextFileLog();

                    Console.WriteLine(_textFileLog.Status);

                    if (_textFileLog.IsReady)
                        Console.WriteLine("Log file: {0}", _textFileLog.FullPathAndFile);
                }

                List<Uri> siteCollections = new List<Uri>();

                foreach (String url in args)
                {
                    Uri siteCollection;

                    // Relative or malformed strings are reported and skipped rather than stopping
                    // the run.
                    if (Uri.TryCreate(url, UriKind.Absolute, out siteCollection))
                        siteCollections.Add(siteCollection);
                    else
                    {
                        Console.WriteLine("\"{0}\" is not a valid URL", url);

                        if (_textFileLog != null) _textFileLog.WriteLine("\"" + url + "\" is not a valid URL");
                    }
                }

                foreach (String setting in Settings.Default.WarmUpUrls)
                {
                    // Blank entries in the setting are skipped without any message.
                    if (String.IsNullOrEmpty(setting))
                        continue;

                    Uri siteCollection;

                    if (Uri.TryCreate(setting, UriKind.Absolute, out siteCollection))
                        siteCollections.Add(siteCollection);
                    else
                    {
                        Console.WriteLine("\"{0}\" is not a valid URL", setting);

                        if (_textFileLog != null) _textFileLog.WriteLine("\"" + setting + "\" is not a valid URL");
                    }
                }

                if (siteCollections.Count > 0)
                    WarmUp(siteCollections);
                else
                {

                    Console.WriteLine("No valid site collection URLs detected");

                    if (_textFileLog != null) _textFileLog.WriteLine("No valid site collection URLs detected");

                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception during Main: {0}", ex.GetType().Name);
                Console.WriteLine("Exception message:     {0}", ex.Message);
                Console.WriteLine("Exception stack trace: {0}", ex.StackTrace);

                if (_textFileLog != null)
                {
                    _textFileLog.WriteLine("Exception during Main: " + ex.GetType().Name);
                    _textFileLog.WriteLine("Exception message:     " + ex.Message);
                    _textFileLog.WriteLine("Exception stack trace: " + ex.StackTrace);
                }
            }
            finally
            {
                // A using block on a possibly null log disposes it only when it exists, which
                // flushes buffered text to the file.
                using (_textFileLog) { }
                _textFileLog = null;
            }
        }

        /// <summary>
        /// Each collection has its own try/catch, so a failure in one stops only that collection.
        /// This includes an HTTP request failure raised from WarmUpWeb. Its details are printed to
        /// the console but not written to the log.
        /// </summary>
        private static void WarmUp(List<Uri> siteCollections)
        {
            foreach (Uri url in siteCollections)
            {
                try
                {
                    Console.WriteLine("Connecting to SharePoint site collection: {0}", url);

                    if (_textFileLog != null) _textFileLog.WriteLine("Connecting to SharePoint site collection: " + url.AbsoluteUri);

                    // The context, server root and HTTP client are shared statics replaced per
                    // site collection, so the recursive helpers always work against the collection
                    // currently being warmed; the previous collection's are disposed first.
                    using (_clientContext) { }
                    _clientContext = new ClientContext(url);

                    _serverRoot = url.Scheme + "://" + url.Authority;

                    // Disposing the client also disposes the handler it was given.
                    using (_client) { }
                    _handler = new HttpClientHandler();
                    // Sends the Windows credentials of the account running the process with each
                    // request.
                    _handler.UseDefaultCredentials = true;
                    _client = new HttpClient(_handler);

                    WarmUpSiteCollection(url);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to warm up:     {0}", url.AbsoluteUri);
                    Console.WriteLine("Exception type:        {0}", ex.GetType().Name);
                    Console.WriteLine("Exception message:     {0}", ex.Message);
                    Console.WriteLine("Exception stack trace: {0}", ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// The root web's ServerRelativeUrl and Title are loaded as a check that the context can
        /// reach the collection. If that query fails, neither the root nor any subsite is
        /// requested.
        /// </summary>
        private static void WarmUpSiteCollection(Uri url)
        {
            bool isOkay = false;
            try
            {
                _clientContext.Load(_clientContext.Web,
                    w => w.ServerRelativeUrl,
                    w => w.Title
                );
                _clientContext.ExecuteQuery();

                isOkay = true;
            }
            catch
            {
                Console.WriteLine("Error loading SharePoint context for site root {0}", url.AbsoluteUri);

                if (_textFileLog != null) _textFileLog.WriteLine("Error loading SharePoint context for site root " + url.AbsoluteUri);
            }

            if (isOkay)
            {
                // The root is requested by the URL as given, not by a URL built from _serverRoot.
                WarmUpWeb(url);
                WarmUpRecursive(_clientContext.Web);
            }
        }

        /// <summary>
        /// Walks depth-first: each subsite is requested, then its own subsites are walked before
        /// the next sibling. The catch reports access denied for any failure of the query, whatever
        /// its cause.
        /// </summary>
        private static void WarmUpRecursive(Web web)
        {
            bool isOkay = false;

            WebCollection subSites = web.Webs;
            try
            {
                _clientContext.Load(subSites);
                _clientContext.ExecuteQuery();
                isOkay = true;
            }
            catch
            {
                Console.WriteLine("Access denied loading subsites collection");

                if (_textFileLog != null) _textFileLog.WriteLine("Access denied loading subsites collection");

                isOkay = false;
            }

            if (isOkay)
            {
                foreach (Web subsite in subSites)
                {
                    // Each subsite is loaded with its own query, so a failing subsite skips only
                    // itself and its subtree.
                    bool subsiteOK = false;
                    try
                    {
                        _clientContext.Load(subsite,
                            q => q.ServerRelativeUrl,
                            q => q.Title
                        );
                        _clientContext.ExecuteQuery();
                        subsiteOK = true;
                    }
                    catch
                    {
                        Console.WriteLine("Error loading SharePoint context for subsite");

                        if (_textFileLog != null) _textFileLog.WriteLine("Error loading SharePoint context for subsite");

                    }

                    if (subsiteOK)
                    {
                        WarmUpWeb(new Uri(_serverRoot + subsite.ServerRelativeUrl));
                        WarmUpRecursive(subsite);
                    }
                }
            }
        }

        /// <summary>
        /// Blocks on the async GET. If the request itself fails, Wait throws an AggregateException
        /// that is not caught here, which ends the walk for the current collection in WarmUp.
        /// </summary>
        private static void WarmUpWeb(Uri url)
        {
            Console.WriteLine("Warming up {0}", url.AbsoluteUri);

            if (_textFileLog != null) _textFileLog.WriteLine("Warming up " + url.AbsoluteUri);

            var task = _client.GetAsync(url);
            task.Wait();

            HttpResponseMessage response = task.Result;

            // Any status other than 200 is reported but does not stop the walk. The default
            // handler follows redirects, so the status checked is the final response's.
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    break;

                default:
                    Console.WriteLine("Error, server responded with {0}", response.StatusCode);

                    if (_textFileLog != null) _textFileLog.WriteLine("Error, server responded with " + response.StatusCode);

                    break;
            }
        }
    }
}
