/*
 * Tests the plug-in's websocket client against a separate payment service process from the
 * solution's stubs folder. The constructor walks up from the test output folder to the folder
 * holding MiriZo.sln. It then starts the service on a free port with standard input and output
 * redirected, and waits for its "listening" line. Lines written to the service's input go over the
 * socket, and the service reports events as prefixed output lines, "ws " among them for replies.
 * Until and Next read those lines from a blocking queue. Dispose closes the socket, disposes the
 * plug-in and kills the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using Brarovo.Front.Api.MiriZo.Http.Signature;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.MiriZo.Tests
{
    /// <summary>Each test starts the stand-in payment service and connects the plug-in's socket to it.</summary>
    public sealed class WebSocketTests : IDisposable
    {
        private readonly Process service;
        private readonly BlockingCollection<string> output = new BlockingCollection<string>();
        private readonly PluginServices plugin;
        private readonly Websocket socket;

        public WebSocketTests()
        {
            var port = PluginServices.FreePort();
            var root = AppDomain.CurrentDomain.BaseDirectory;
            // Strips a trailing separator before taking the parent, since BaseDirectory ends with
            // one.
            while (!File.Exists(Path.Combine(root, "MiriZo.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            service = new Process
            {
                StartInfo = new ProcessStartInfo("dotnet", $"\"{Path.Combine(root, "stubs/PaymentService/bin/Debug/net10.0/PaymentService.dll")}\" --urls http://127.0.0.1:{port}")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
                }
            };
            // A null Data marks the end of the stream and is not queued.
            service.OutputDataReceived += (s, e) => { if (e.Data != null) output.Add(e.Data); };
            service.Start();
            service.BeginOutputReadLine();
            // Connecting before the service is listening would fail, so the constructor waits for
            // that line.
            Next("listening");

            plugin = new PluginServices(host => host.AddSection("Hall").AddTable(7, 3));
            Settings.Default.websocket_server = $"ws://127.0.0.1:{port}";
            // Set because the connect query carries the plug-in version.
            MiriZo.FileVersion = FileVersionInfo.GetVersionInfo(typeof(MiriZo).Assembly.Location).FileVersion;
            // Built after websocket_server points at the service.
            socket = new Websocket(plugin.SettingsManager, plugin.TroubleManager, plugin.CommandHandlerFactory);
        }

        [Fact]
        public async Task ConnectsWithSignedTokenAndAnswersGetTables()
        {
            Assert.True(await socket.InitSocketAsync());

            var restaurant = plugin.Host.Restaurant;
            var ids = $"organizationId={restaurant.DepartmentId}&terminalId={plugin.Host.TerminalsGroup.Id}&crmId={restaurant.CrmId}";
            // The query the service saw holds the organization, terminal and crm ids, then the
            // version.
            Assert.Equal($"?{ids}&version={MiriZo.FileVersion}", Next("connected "));
            // The token has two dot-separated parts: a base64 JSON payload, then its signature.
            // VerifySignature takes the signature first.
            var token = Next("auth Bearer ").Split('.');
            Assert.True(SignatureHelper.VerifySignature(token[1], token[0]));
            var payload = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(token[0])));
            Assert.Equal(ids, $"organizationId={payload["organizationId"]}&terminalId={payload["terminalId"]}&crmId={payload["crmId"]}");
            Assert.Contains("JaltarioTips: Соединение установлено", plugin.Host.NotificationMessages);

            var request = new JObject
            {
                ["id"] = Guid.NewGuid(), ["pluginMethod"] = "getTables", ["pluginModuleId"] = "21093018", ["organizationId"] = "org",
                ["crmId"] = "crm", ["terminalId"] = "term", ["pluginName"] = "JaltarioTips", ["data"] = new JObject()
            };
            // The reply must echo every envelope field of the request unchanged.
            var reply = Ask(request.ToString(Formatting.None));

            foreach (var field in new[] { "id", "pluginMethod", "pluginModuleId", "organizationId", "crmId", "terminalId", "pluginName" })
                Assert.Equal((string)request[field], (string)reply[field]);
            Assert.True((bool)reply["success"]);
            Assert.Equal(7, (int)reply["data"]["tables"].Single()["number"]);
        }

        [Fact]
        public async Task BadRequestsGetInvalidPayloadFormatAndNonJsonGetsNoReply()
        {
            await socket.InitSocketAsync();
            Next("auth ");

            Send("not json");
            // "null" is valid JSON but not an object, so its error reply has no pluginMethod.
            var nullReply = Ask("null");
            var unsupportedReply = Ask("{\"id\":\"" + Guid.NewGuid() + "\",\"pluginMethod\":\"makeCoffee\"}");

            // Replies come in order, so the first one answers `null`: the text that is not JSON got none.
            Assert.Null(nullReply["pluginMethod"]);
            Assert.Equal("INVALID_PAYLOAD_FORMAT", (string)nullReply["data"]["errorCode"]);
            Assert.Equal("makeCoffee", (string)unsupportedReply["pluginMethod"]);
            Assert.Equal("INVALID_PAYLOAD_FORMAT", (string)unsupportedReply["data"]["errorCode"]);
            Assert.Equal("Command 'makeCoffee' not supported", (string)unsupportedReply["description"]);
        }

        [Fact]
        public async Task LastReplyIsPostedOnceWhenTheLinkDropsAndTheSocketReconnects()
        {
            await socket.InitSocketAsync();
            var token = Next("auth ");
            Send("{\"id\":\"" + Guid.NewGuid() + "\",\"pluginMethod\":\"getTables\"}");
            // The reply text is kept to compare with the callback posted later.
            var reply = Next("ws ");

            socket.CloseConnection();
            Assert.NotEqual(WebSocketState.Open, socket.State);
            // Lines are gathered from this point through the reconnect, so the POST and the line
            // before it can be located.
            var lines = Until("closed");
            // Called twice while the link is down, yet exactly one callback POST is expected.
            await socket.SendCallbackIfRequired();
            await socket.SendCallbackIfRequired();
            Assert.True(await socket.InitSocketAsync());
            lines.AddRange(Until("connected "));

            var posts = lines.Where(l => l.StartsWith("POST /api/operation/plugin/callback ")).ToList();
            Assert.Equal("POST /api/operation/plugin/callback " + reply, Assert.Single(posts));
            // The line before the POST is an auth line carrying the same token the connection
            // used.
            Assert.Equal("auth " + token, lines[lines.IndexOf(posts[0]) - 1]);
            Assert.Equal(WebSocketState.Open, socket.State);
        }

        [Fact]
        public async Task AMessageInSeveralPartsKeepsTheLettersSplitBetweenThem()
        {
            await socket.InitSocketAsync();
            Next("auth ");
            var start = "{\"id\":\"" + Guid.NewGuid() + "\",\"pluginMethod\":\"updateQrDisplaySettings\",\"data\":{\"qrHeaderText\":\"";
            // Two-byte letters from an odd offset on, so the 64 KB receive buffer ends inside one.
            var header = (start.Length % 2 == 0 ? "a" : "") + new string('Ж', 40000);

            // Written as raw bytes so the UTF-8 form of the letters is exact. The trailing newline
            // ends the line for the service.
            var bytes = Encoding.UTF8.GetBytes(start + header + "\",\"serviceName\":\"Tips\"}}\n");
            service.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            service.StandardInput.BaseStream.Flush();

            Assert.True((bool)JObject.Parse(Next("ws "))["success"]);
            // The whole header is saved intact, so no letter was lost where the buffer split it.
            Assert.Equal(header, Settings.Default.qrHeaderText);
        }

        [Fact]
        public async Task AReconnectRightAfterAnAnswerKeepsTheNewLinkAnswering()
        {
            await socket.InitSocketAsync();
            Next("auth ");
            var getTables = "{\"id\":\"" + Guid.NewGuid() + "\",\"pluginMethod\":\"getTables\"}";
            Ask(getTables);

            // The old listener is still in its pause after that answer. The service may hold the old
            // link a moment longer and refuse the first connect.
            Assert.True(await socket.InitSocketAsync() || await socket.InitSocketAsync());
            Until("connected ");
            // The two-second wait lets the old listener's pause end before the new link is asked.
            await Task.Delay(2000);

            Assert.True((bool)Ask(getTables)["success"]);
        }

        public void Dispose()
        {
            // The socket is closed before the service is killed; WaitForExit gives the process up
            // to 5 s.
            socket.CloseConnection();
            plugin.Dispose();
            service.Kill();
            service.WaitForExit(5000);
            service.Dispose();
        }

        private void Send(string line) => service.StandardInput.WriteLine(line);

        private JObject Ask(string line)
        {
            Send(line);
            return JObject.Parse(Next("ws "));
        }

        /// <summary>
        /// Returns the rest of the first line starting with prefix; earlier lines are dropped.
        /// </summary>
        private string Next(string prefix) => Until(prefix).Last().Substring(prefix.Length);

        /// <summary>The service's output lines up to the first one starting with prefix (at most 15 s apart).</summary>
        private List<string> Until(string prefix)
        {
            var lines = new List<string>();
            // Each line may take up to 15 s. On a timeout the assertion message lists the lines
            // seen so far.
            while (lines.LastOrDefault()?.StartsWith(prefix) != true)
            {
                Assert.True(output.TryTake(out var line, TimeSpan.FromSeconds(15)), $"no '{prefix}' from the service; got: {string.Join(" | ", lines)}");
                lines.Add(line);
            }
            return lines;
        }
    }
}
