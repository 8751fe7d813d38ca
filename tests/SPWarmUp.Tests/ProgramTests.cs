using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using SPWarmUp.Properties;
using Xunit;

namespace SPWarmUp.Tests
{
    /// <summary>
    /// Runs Program.Main against the stand-in SharePoint server serving sites.txt; the server's
    /// request lines ("GET /path status") land in the same captured console output.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string _workDirectory = Directory.CreateTempSubdirectory("spwarmup").FullName;
        private readonly string _originalDirectory = Directory.GetCurrentDirectory();
        private readonly TextWriter _originalOut = Console.Out;
        private readonly SharePointServer.Server _server;
        private readonly string _root;

        public ProgramTests()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _root = "http://127.0.0.1:" + port;
            _server = new SharePointServer.Server(port, Path.Combine(AppContext.BaseDirectory, "sites.txt"));
            _server.Start();
            // The log file is expected in the current directory (checked against _workDirectory
            // below), so this keeps each test's logs isolated and deletable.
            Directory.SetCurrentDirectory(_workDirectory);
        }

        public void Dispose()
        {
            Console.SetOut(_originalOut);
            Directory.SetCurrentDirectory(_originalDirectory);
            _server.Stop();
            Directory.Delete(_workDirectory, true);
        }

        private static string[] Run(params string[] args)
        {
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            Program.Main(args);
            // The server thread writes its request lines to the same Console.Out, so its lines are
            // mixed in with the program's. Blank lines are dropped.
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Asserts that the line is present before returning its index, so order comparisons never
        /// run on a -1 index and a failure names the missing line.
        /// </summary>
        private static int IndexOf(string[] lines, string line)
        {
            int index = Array.IndexOf(lines, line);
            Assert.True(index >= 0, "missing line: " + line);
            return index;
        }

        [Fact]
        public void InvalidUrlIsReportedAndNothingIsRequested()
        {
            string[] lines = Run("not a url");

            IndexOf(lines, "\"not a url\" is not a valid URL");
            IndexOf(lines, "No valid site collection URLs detected");
            Assert.DoesNotContain(lines, l => l.StartsWith("GET ") || l.StartsWith("Connecting") || l.StartsWith("Warming up"));
        }

        [Fact]
        public void LogFileHoldsWhatTheConsolePrintedUnlessLoggingIsOff()
        {
            string[] lines = Run(_root + "/sites/docs");

            IndexOf(lines, "Log file ready");
            // "Log file ready" has no colon, so only the line that carries the path matches here,
            // and it must be the only one.
            string path = lines.Single(l => l.StartsWith("Log file: ")).Substring("Log file: ".Length);
            Assert.Equal(_workDirectory, Path.GetDirectoryName(path));
            // The file name must be a four-digit group, then five underscore-separated two-digit
            // groups, then .log.
            Assert.Matches(new Regex(@"^\d{4}(_\d\d){5}\.log$"), Path.GetFileName(path));
            // The log must repeat the console output line for line, except for the "Log file"
            // lines and the server's "GET" lines. Those "GET" lines come from the server thread,
            // not the program.
            Assert.Equal(
                lines.Where(l => !l.StartsWith("Log file") && !l.StartsWith("GET ")),
                File.ReadAllLines(path));
            Assert.Contains("Warming up " + _root + "/sites/docs", File.ReadAllLines(path));

            // The file is deleted so that the final assertion proves the second run, with logging
            // off, wrote no log at all.
            File.Delete(path);
            Settings.Default["EnableLogging"] = false;
            try
            {
                lines = Run(_root + "/sites/docs");
            }
            finally
            {
                Settings.Default["EnableLogging"] = true;
            }
            Assert.DoesNotContain(lines, l => l.StartsWith("Log file"));
            IndexOf(lines, "Warming up " + _root + "/sites/docs");
            Assert.Empty(Directory.GetFiles(_workDirectory, "*.log"));
        }

        [Fact]
        public void WarmsTheCollectionAndItsSubsitesDepthFirst()
        {
            string[] lines = Run(_root + "/sites/dev");

            int connecting = IndexOf(lines, "Connecting to SharePoint site collection: " + _root + "/sites/dev");
            int previous = connecting;
            // Depth-first order: team and its child projects must be warmed before the sibling
            // news, and each warm-up must also appear as a 200 page request on the server.
            foreach (string web in new[] { "/sites/dev", "/sites/dev/team", "/sites/dev/team/projects", "/sites/dev/news" })
            {
                int warming = IndexOf(lines, "Warming up " + _root + web);
                Assert.True(warming > previous, web + " is warmed out of order");
                previous = warming;
                IndexOf(lines, "GET " + web + " 200");
            }
        }

        [Fact]
        public void CommandLineCollectionsComeBeforeThoseFromSettings()
        {
            // The empty entry must be skipped without any message, while "not a url" must be
            // reported as invalid.
            StringCollection urls = new StringCollection { _root + "/sites/docs", "", "not a url" };
            Settings.Default["WarmUpUrls"] = urls;
            string[] lines;
            try
            {
                lines = Run(_root + "/sites/dev");
            }
            finally
            {
                Settings.Default["WarmUpUrls"] = new StringCollection();
            }

            IndexOf(lines, "\"not a url\" is not a valid URL");
            Assert.DoesNotContain("\"\" is not a valid URL", lines);
            Assert.True(
                IndexOf(lines, "Connecting to SharePoint site collection: " + _root + "/sites/dev") <
                IndexOf(lines, "Connecting to SharePoint site collection: " + _root + "/sites/docs"));
            IndexOf(lines, "Warming up " + _root + "/sites/docs");
        }

        [Fact]
        public void ErrorsAreReportedAndTheWalkGoesOn()
        {
            // The missing collection comes first, so a failure there must not stop the run before
            // /sites/dev is reached.
            string[] lines = Run(_root + "/sites/missing", _root + "/sites/dev");

            IndexOf(lines, "Error loading SharePoint context for site root " + _root + "/sites/missing");

            int wiki = IndexOf(lines, "Warming up " + _root + "/sites/dev/wiki");
            // The server prints its request line before it sends the response, so the program's
            // error for that page is the very next line.
            Assert.Equal("Error, server responded with NotFound", lines[IndexOf(lines, "GET /sites/dev/wiki 404") + 1]);
            Assert.True(IndexOf(lines, "Warming up " + _root + "/sites/dev/news") > wiki);

            int hr = IndexOf(lines, "GET /sites/dev/hr/_api/web/webs 403");
            Assert.Equal("Access denied loading subsites collection", lines[hr + 1]);
            IndexOf(lines, "Error, server responded with Forbidden");
            Assert.DoesNotContain(lines, l => l.Contains("/sites/dev/hr/payroll"));
        }
    }
}
