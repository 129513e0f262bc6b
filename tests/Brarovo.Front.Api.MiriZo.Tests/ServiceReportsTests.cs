/*
 * Tests that the plug-in's reports reach the service over HTTP. An HttpListener on a free local
 * port records each request's path and JSON body in a queue, and the websocket_server setting is
 * pointed at that port so the plug-in's posts land there. Each test triggers something: a command,
 * a remote command, a trouble or a closed cafe session. Posted then polls the queue for the
 * expected path, and the test checks the body. GET requests are answered with the current commands
 * text, so a test sets it before building the plug-in; other requests get "{}".
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.MiriZo.LogSender;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.RemoteCommands;
using Brarovo.Front.Api.MiriZo.SessionReport;
using Brarovo.Front.Api.MiriZo.Troubles.Enums;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.MiriZo.Tests
{
    public sealed class ServiceReportsTests : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Serve fills this on a pool thread while the test thread reads it, hence the concurrent
        /// queue; entries are never removed, so arrival order is kept.
        /// </summary>
        private readonly ConcurrentQueue<(string path, JObject body)> received = new ConcurrentQueue<(string, JObject)>();
        private readonly int port;
        /// <summary>
        /// Answer to every GET. It defaults to an empty command list, and the remote-command tests
        /// replace it before the manager's first fetch.
        /// </summary>
        private string commands = "{\"commands\":[]}";

        public ServiceReportsTests()
        {
            port = PluginServices.FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // Not awaited. Serve runs until Dispose closes the listener.
            Task.Run(Serve);
        }

        [Fact]
        public void GetLogPostsTodaysPluginLogAsOneArchive()
        {
            using var plugin = Plugin();
            var requestId = Guid.NewGuid();

            Assert.True((bool)plugin.Run("GET_LOG", null, requestId)["success"]);

            var body = Posted("api/log/plugin/files");
            var day = DateTime.Today.ToString("yyyy-MM-dd");
            // The archive name carries today's date in yyyy-MM-dd form, and the crmId expected
            // throughout these tests is "100500".
            Assert.Equal((requestId.ToString(), "100500", $"logs-{day}.zip"), ((string)body["requestId"], (string)body["crmId"], (string)body["files"].Single()["name"]));
            var logs = PluginContext.Integration.GetLogsDirectoryPath();
            // The archive and its extraction folder are put one level above the logs directory,
            // outside the log files being compared.
            var zip = Path.Combine(logs, "..", "logs.zip");
            File.WriteAllBytes(zip, Convert.FromBase64String((string)body["files"][0]["content"]));
            ZipFile.ExtractToDirectory(zip, zip + ".d");
            var file = Assert.Single(Directory.GetFiles(zip + ".d"));
            Assert.Equal($"plugin-{day}.log", Path.GetFileName(file));
            Assert.Contains("[GetLogCommandHandler.Handle] Called", File.ReadAllText(file));
            // The archived copy only has to be a prefix of the live log, because the live file may
            // have grown since the archive was made.
            Assert.StartsWith(File.ReadAllText(file), File.ReadAllText(Path.Combine(logs, Path.GetFileName(file))));
        }

        [Fact]
        public void GetLogTextPostsTodaysPluginLogText()
        {
            using var plugin = Plugin();

            Assert.True((bool)plugin.Run("GET_LOG_TEXT")["success"]);

            var body = Posted("api/log/plugin/text");
            Assert.Equal("100500", (string)body["crmId"]);
            Assert.Contains("[GetLogTextCommandHandler.Handle] Called", (string)body["text"]);
        }

        [Fact]
        public void HealthCheckSendsTheLogsAndAnswersThePluginAndHostVersions()
        {
            // As MiriZo's constructor sets it.
            MiriZo.FileVersion = FileVersionInfo.GetVersionInfo(typeof(MiriZo).Assembly.Location).FileVersion;
            using var plugin = Plugin(host => host.ApplicationVersion = "8.1.2");

            var result = plugin.Run("HEALTH_CHECK");

            // Checked at once without polling, so the log upload must already be recorded when Run
            // returns. Recorded paths keep their leading slash.
            Assert.Contains(received, r => r.path == "/api/log/plugin/files");
            // The data property values, in order, are the plug-in file version, the host
            // application version and the crmId.
            Assert.Equal(new[] { MiriZo.FileVersion, "8.1.2", "100500" }, result["data"].Children<JProperty>().Select(p => (string)p.Value));
        }

        [Fact]
        public void GetLogRemoteCommandIsFetchedRunAndReportedAsSuccess()
        {
            var id = Guid.NewGuid();
            // The command type is sent in mixed case as "Get_Log".
            commands = $"{{\"commands\":[{{\"commandId\":\"{id}\",\"type\":\"Get_Log\"}}]}}";
            using var plugin = Plugin();

            // The manager fetches the list by GET and posts result 1 for the command that ran; it
            // is disposed once that post is seen.
            using (new RemoteCommandManager(plugin.SettingsManager))
                Assert.Equal(1, (int)Posted($"api/command/plugin/result/{id}")["result"]);

            // The log upload reuses the remote command id as its requestId.
            Assert.Equal(id.ToString(), (string)Posted("api/log/plugin/files")["requestId"]);
        }

        [Fact]
        public void UnknownRemoteCommandIsReportedAsFailed()
        {
            var id = Guid.NewGuid();
            commands = $"{{\"commands\":[{{\"commandId\":\"{id}\",\"type\":\"Reboot\"}}]}}";
            using var plugin = Plugin();

            using (new RemoteCommandManager(plugin.SettingsManager))
                Assert.Equal(2, (int)Posted($"api/command/plugin/result/{id}")["result"]);
        }

        [Fact]
        public void TroubleIsPostedToTheService()
        {
            // The service's address has a path whose name holds the letters of the socket scheme.
            using var plugin = Plugin(host => Settings.Default.websocket_server += "/news");

            plugin.TroubleManager.AddTrouble(PluginTroubleType.WebSocketDisconnected, "lost");

            // The posted path keeps the "news" segment of the configured address.
            var body = Posted("news/api/trouble/plugin");
            // The trouble type travels as a number, 1 for WebSocketDisconnected.
            Assert.Equal((1, "lost", "100500"), ((int)body["trouble"], (string)body["description"], (string)body["crmId"]));
        }

        [Fact]
        public void ClosedCafeSessionIsReportedWithItsOrdersPaidByThePluginsType()
        {
            var now = DateTime.Now;
            Order paid = null;
            using var plugin = Plugin(host =>
            {
                var tips = host.AddPaymentType("Tips", "JaltarioTipsPayment");
                var cash = host.AddPaymentType("Cash");
                // Worked case: this order has tips payments of 100 and 20 and a cash payment of
                // 50, so its reported sum is 120. The cash-only order is left out, and so is the
                // tips order closed a day ago, before the session opened eight hours back.
                paid = Closed(host, now.AddHours(-1), (tips, 100m), (cash, 50m), (tips, 20m));
                Closed(host, now.AddHours(-1), (cash, 70m));
                Closed(host, now.AddDays(-1), (tips, 30m));
            });
            using var manager = new SessionReportManager(plugin.SettingsManager, MiriZo.PaymentType);

            // Closing session number 7 is what triggers the report post.
            plugin.Host.CloseCafeSession(plugin.Host.OpenCafeSession(7, now.AddHours(-8)), now);

            var body = Posted("api/session/plugin/report");
            Assert.Equal(7, (int)body["number"]);
            Assert.Equal(new[] { (paid.Id, paid.Number, 120m) }, body["orders"].Select(o => ((Guid)o["orderId"], (int)o["number"], (decimal)o["sum"])));
        }

        /// <summary>
        /// Adds an order with one product priced at the sum of all payments, so the payments cover
        /// it exactly, then sets its close time.
        /// </summary>
        private static Order Closed(InMemoryHost host, DateTime closeTime, params (PaymentType type, decimal sum)[] payments)
        {
            var order = host.AddOrder(null);
            order.AddProduct(host.AddProduct("Soup", payments.Sum(p => p.sum)));
            foreach (var (type, sum) in payments)
                order.AddPayment(type, sum);
            order.CloseTime = closeTime;
            return order;
        }

        /// <summary>The plug-in's services pointed at the listener, with the log sender set up as MiriZo.InitServices does.</summary>
        private PluginServices Plugin(Action<InMemoryHost> setUp = null)
        {
            // The address is set before setUp runs so that a setUp can extend it, as
            // TroubleIsPostedToTheService does.
            var plugin = new PluginServices(host =>
            {
                Settings.Default.websocket_server = $"ws://127.0.0.1:{port}";
                setUp?.Invoke(host);
            });
            // Needs the SettingsManager, which exists only once PluginServices is built.
            LogSenderProvider.Init(plugin.SettingsManager);
            return plugin;
        }

        private JObject Posted(string path)
        {
            // Checks every 50 ms for up to 10 s. Matches stay in the queue, so the same path can
            // be read again later.
            for (var wait = Stopwatch.StartNew(); wait.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50))
            {
                var found = received.FirstOrDefault(r => r.path == "/" + path);
                // A default tuple, with a null path, means nothing has matched yet.
                if (found.path != null)
                    return found.body;
            }
            throw new TimeoutException("Nothing posted to " + path);
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                {
                    var text = reader.ReadToEnd();
                    // An empty body, as a GET sends, is stored as null instead of being parsed.
                    received.Enqueue((context.Request.Url.AbsolutePath, text == "" ? null : JObject.Parse(text)));
                }
                var answer = Encoding.UTF8.GetBytes(context.Request.HttpMethod == "GET" ? commands : "{}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                // Closing the response sends it, and the client waits for that.
                context.Response.Close();
            }
        }

        public void Dispose() => listener.Close();
    }
}
