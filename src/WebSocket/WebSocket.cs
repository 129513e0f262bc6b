/*
 * Keeps a client WebSocket connection to the plugin server and answers the commands that arrive on
 * it. InitSocketAsync reads host identity, builds a bearer token, connects, and starts a
 * background listen loop without awaiting it. The loop assembles text frames into messages and
 * hands each to HandleMessageAsync, which dispatches through CommandHandlerFactory and writes a
 * JSON response back on the socket. The last response and its send time are kept under a
 * semaphore, so that after a connect, receive or send failure SendCallbackIfRequired can deliver
 * it again by HTTP POST. CloseConnection and InitSocketAsync coordinate through connectionSync,
 * connectionClosing and the initSocketInProgress flag. The listen loop returns on a closed socket
 * or an error, and a new connection needs another InitSocketAsync call.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.MiriZo.Consts;
using Brarovo.Front.Api.MiriZo.Extensions;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.Troubles;

namespace Brarovo.Front.Api.MiriZo.WebSocket
{
    public class Websocket : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Websocket));
        /// <summary>
        /// Set from settings at construction and refreshed from settingsManager on each
        /// InitSocketAsync.
        /// </summary>
        public string Server;
        private Uri uri;
        /// <summary>
        /// This field holds the last serialized response. It is read and written only under
        /// callbackSemaphore, together with lastSendTime.
        /// </summary>
        private string lastSentData;
        /// <summary>
        /// This starts as DateTime.MinValue, so no callback is sent before the first response. It
        /// is reset to MinValue after each callback.
        /// </summary>
        private DateTime lastSendTime;
        /// <summary>
        /// With a count of 1, this acts as an async-capable mutex around lastSentData, lastSendTime
        /// and the callback POST.
        /// </summary>
        private readonly SemaphoreSlim callbackSemaphore = new SemaphoreSlim(1, 1);
        private bool isWebSocketConnected;

        /// <summary>
        /// Cancels the token first so a running listener or connect stops, and then closes the
        /// socket with a 500 ms limit. Errors are logged and not rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                source.Cancel();
                source.Dispose();
                Close();
                callbackSemaphore?.Dispose();
            }
            catch (Exception e)
            {
                _logger.Error("Error on dispose WebSocket", e);
            }
        }

        private readonly SettingsManager settingsManager;
        private readonly TroubleManager troubleManager;
        /// <summary>
        /// These identity fields are static, so they are shared by all instances and overwritten by
        /// each InitSocketAsync. CrmId also prefixes error descriptions in HandleMessageAsync.
        /// </summary>
        public static string OrganizationId = null;
        public static string CrmId = null;
        public static string TerminalId = null;
        public static string LicenseId = null;
        private readonly CommandHandlerFactory commandFactory;
        /// <summary>
        /// This token is sent both as the WebSocket Authorization header and on the HTTP callback
        /// POST.
        /// </summary>
        private string serviceToken;
        private ClientWebSocket ws_native;
        /// <summary>
        /// Reports Closed before any socket has been created.
        /// </summary>
        public WebSocketState State => ws_native?.State ?? WebSocketState.Closed;
        public string CloseStatusDescription
        {
            get
            {
                if (ws_native != null)
                {
                    return ws_native.CloseStatusDescription;
                }

                return "Native socket is null";
            }
        }
        /// <summary>
        /// Its token cancels connect, receive and send. CloseConnection disposes it and sets it to
        /// null, and the next InitSocketAsync creates a fresh one.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();
        private readonly object connectionSync = new object();
        /// <summary>
        /// The value is 0 or 1 and is changed only through Interlocked. InitSocketAsync holds it
        /// during a connect, and CloseConnection holds it while closing.
        /// </summary>
        private int initSocketInProgress;
        /// <summary>
        /// True only while CloseConnection runs. It is read and written under connectionSync.
        /// </summary>
        private bool connectionClosing;

        public Websocket(SettingsManager settingsManager, TroubleManager troubleManager,
            CommandHandlerFactory commandHandlerFactory)
        {
            _logger.Info("Start socket");
            Server = settingsManager.WebSocketServer;
            this.settingsManager = settingsManager;
            this.troubleManager = troubleManager;
            this.commandFactory = commandHandlerFactory;
        }

        internal async Task<bool> InitSocketAsync()
        {
            // CompareExchange sets 1 only if the value was 0. A concurrent call returns false at
            // once instead of waiting for the running init.
            if (Interlocked.CompareExchange(ref initSocketInProgress, 1, 0) != 0)
            {
                _logger.Info("Init socket already in progress, skip");
                return false;
            }

            CancellationToken token;
            ClientWebSocket socket;
            try
            {
                _logger.Info("Init socket start");

                // Host data is read outside the lock. Any exception here ends in the last catch,
                // which shows an error message in the front UI.
                OrganizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
                CrmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
                TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
                LicenseId = PluginContext.Operations.GetHostRestaurant().IikoUid;
                serviceToken = PaymentServiceTokenGenerator.GenerateToken(OrganizationId, TerminalId, CrmId);

                // Checking connectionClosing and taking the token under the same lock that
                // CloseConnection uses means an init either sees the close and stops, or holds a
                // token the close will cancel.
                lock (connectionSync)
                {
                    if (connectionClosing)
                    {
                        _logger.Info("Connection closing, skip init");
                        return false;
                    }

                    if (source == null)
                    {
                        source = new CancellationTokenSource();
                    }

                    token = source.Token;

                    try
                    {
                        // Drops the previous socket. Its listener keeps its own reference and
                        // stops on its next state check or failed receive.
                        ws_native?.Dispose();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error disposing previous socket", e);
                    }

                    ws_native = new ClientWebSocket();
                    ws_native.Options.SetRequestHeader("Authorization", $"Bearer {serviceToken}");
                    // 64 KiB receive and send buffers match the 65536-byte array that
                    // ListenSocketAsync receives into.
                    ws_native.Options.SetBuffer(65536, 65536);
                    ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                    // This local copy is what the connect uses, even if the field is replaced
                    // meanwhile.
                    socket = ws_native;
                }

                // The connect runs outside the lock, so a slow connect does not hold
                // connectionSync while CloseConnection tries to cancel it.
                Server = settingsManager.GetAndUpdateWebSocketServerAddress();
                // The identity values and the plugin file version travel as query parameters on
                // the "/ws" path of the server address.
                uri = new Uri($"{Server}/ws?organizationId={OrganizationId}&terminalId={TerminalId}&crmId={CrmId}&version={MiriZo.FileVersion}");
                _logger.Info("Connect socket to: '" + uri.ToString() + "'");
                // Cancelling the token ends here with OperationCanceledException, which returns
                // false without a message.
                await socket.ConnectAsync(uri, token);
                isWebSocketConnected = true;
                _logger.Info("Connected");
                PluginContext.Operations.AddNotificationMessage("JaltarioTips: Соединение установлено", "JaltarioTips");

                _logger.Info("State: " + socket.State.ToString());

                try
                {
                    // The listen loop is not awaited. This try only catches exceptions thrown
                    // before its first await, and later failures are left to LogExceptions.
                    ListenSocketAsync(token).LogExceptions();
                }
                catch (Exception ex)
                {
                    _logger.Error("Error on start listen socket", ex);
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                _logger.Info("Init socket canceled");
                isWebSocketConnected = false;
                return false;
            }
            catch (WebSocketException e)
            {
                _logger.Error("Init socket failed", e);
                isWebSocketConnected = false;
                // A WebSocket failure triggers a callback attempt for the last response, which is
                // not awaited. Other failures show an error message instead.
                SendCallbackIfRequired();
                return false;
            }
            catch (Exception ex)
            {
                _logger.Error("Init socket failed", ex);
                isWebSocketConnected = false;
                PluginContext.Operations.AddErrorMessage("JaltarioTips: Соединение не установлено. Обратитесь к администратору", "JaltarioTips");
                return false;
            }
            finally
            {
                // The flag is released on every path, so later InitSocketAsync or CloseConnection
                // calls can take it.
                Interlocked.Exchange(ref initSocketInProgress, 0);
            }
        }

        /// <summary>
        /// Receives frames until cancellation, a non-open socket, a Close frame or an error, and
        /// then returns. Messages are handled one at a time, because the next receive waits for
        /// HandleMessageAsync.
        /// </summary>
        public async Task ListenSocketAsync(CancellationToken token)
        {
            _logger.Info("Start listen socket");
            // This listener's own socket: a reconnect puts a new one in the field, which only
            // the new listener reads.
            var ws_native = this.ws_native;
            // Holds the text of a message whose frames are still arriving. It is cleared after
            // each complete message.
            string text = "";
            // Keeps the bytes of a character split between two frames until the rest arrives.
            var decoder = Encoding.UTF8.GetDecoder();

            while (true)
            {
                try
                {
                    // Cancellation becomes OperationCanceledException, which ends the loop
                    // quietly.
                    token.ThrowIfCancellationRequested();

                    _logger.Info("Socket state: " + ws_native.State.ToString());

                    // While the socket is connecting, the loop only waits out the delay in finally
                    // and checks again.
                    if (ws_native.State == WebSocketState.Connecting)
                    {
                        continue;
                    }

                    var buffer = new ArraySegment<byte>(new byte[65536]);

                    // Any state other than Connecting or Open, such as Closed or Aborted, disposes
                    // this socket and ends the listener.
                    if (ws_native.State != WebSocketState.Open)
                    {
                        ws_native.Dispose();
                        _logger.Info("Reconnect");
                        return;
                    }

                    if (ws_native.State == WebSocketState.Open)
                    {
                        // Each result holds at most 65536 bytes. A longer message arrives over
                        // several results, with EndOfMessage false on all but the last.
                        WebSocketReceiveResult result = await ws_native.ReceiveAsync(buffer, token);

                        _logger.Info("Result type: " + result.MessageType.ToString());

                        // A Close frame from the server ends the listener in the same way as a
                        // non-open state. Binary frames fall through and are ignored.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            ws_native.Dispose();
                            _logger.Info("Reconnect");
                            return;
                        }
                        else if (result.MessageType == WebSocketMessageType.Text)
                        {

                            // GetCharCount leaves the decoder's state unchanged. For example, if a
                            // frame ends after the first byte of a two-byte character, that byte
                            // is counted as no character here and is completed by the next frame.
                            var chars = new char[decoder.GetCharCount(buffer.Array, 0, result.Count)];
                            text += new string(chars, 0, decoder.GetChars(buffer.Array, 0, result.Count, chars, 0));
                            _logger.Info($"Receive: ({result.EndOfMessage}): {text}");

                            // Only a complete message is handled, and the buffer text is then
                            // reset for the next one.
                            if (result.EndOfMessage)
                            {
                                await HandleMessageAsync(text);
                                text = "";
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.Info("Task canceled");
                    return;
                }
                catch (Exception e)
                {
                    Exception ex = e.GetInnerException();
                    _logger.Error("Error on listen socket", ex);
                    _logger.Info("Reconnect");
                    // An error while receiving or handling triggers a callback attempt for the
                    // last response, which is not awaited.
                    SendCallbackIfRequired();
                    return;
                }
                finally
                {
                    // This delay runs after every iteration, including one that received a frame,
                    // and also before each return.
                    await Task.Delay(TimeConvertConsts.SEC_TO_MS);
                }
            }
        }

        /// <summary>
        /// Turns one message into a response. Every path through the inner try sets the response
        /// and then sends it in the finally, unless the handler asked for no answer. Invalid JSON
        /// throws before the inner try, so it is only logged and gets no answer.
        /// </summary>
        private async Task HandleMessageAsync(string text)
        {
            try
            {
                _logger.Info("Handle message: " + text);
                // The text "null" deserializes to a null request, which is answered with
                // INVALID_PAYLOAD_FORMAT and empty routing fields.
                var request = JsonConvert.DeserializeObject<WebSocketRequest>(text);
                string response_string;
                bool needAnswer = true;
                // The routing fields of the request are echoed into the response.
                WebSocketResponse response = new WebSocketResponse
                {
                    id = request?.id,
                    pluginMethod = request?.pluginMethod,
                    pluginModuleId = request?.pluginModuleId,
                    organizationId = request?.organizationId,
                    crmId = request?.crmId,
                    terminalId = request?.terminalId,
                    pluginName = request?.pluginName
                };

                try
                {
                    if (request == null)
                    {
                        response.success = false;
                        response.data = new {errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT};
                        response.description = "Request is not valid";
                        needAnswer = true;
                        return;
                    }

                    // A null handler means no handler matched the request, and this is answered as
                    // an unsupported command.
                    var handler = commandFactory.GetHandler(request);
                    if (handler == null)
                    {
                        response.success = false;
                        response.data = new {errorCode = PluginErrorCodes.INVALID_PAYLOAD_FORMAT};
                        response.description = $"Command '{request.pluginMethod}' not supported";
                        needAnswer = true;
                        return;
                    }

                    CommandHandleResult handleResult = await handler.Handle(request);

                    if (handleResult == null)
                    {
                        response.success = false;
                        response.data = new {errorCode = PluginErrorCodes.UNKNOWN_ERROR};
                        response.description = "Handler result is null";
                        needAnswer = true;
                        return;
                    }

                    // Only description, success and data are copied. An error code reaches the
                    // response only through the data object.
                    response.description = handleResult.description;
                    response.success = handleResult.success;
                    response.data = handleResult.data;
                    // Only a handler result can suppress the answer. Every error path forces
                    // needAnswer to true.
                    needAnswer = handleResult.needAnswer;
                    return;
                }
                catch (Exception e)
                {
                    _logger.Error("Error on handle command", e);
                    response.success = false;
                    response.data = new {errorCode = PluginErrorCodes.UNKNOWN_ERROR};
                    response.description = $"CrmId: {CrmId}. {e.Message}";
                    needAnswer = true;
                    return;
                }
                finally
                {
                    _logger.Info("Finally HandleMessage");
                    if (needAnswer)
                    {
                        // Ignoring nulls omits unset fields, such as a missing description, from
                        // the JSON.
                        response_string = JsonConvert.SerializeObject(response, new JsonSerializerSettings
                        {
                            NullValueHandling = NullValueHandling.Ignore
                        });
                        _logger.Info("Reponse: " + response_string);
                        try
                        {
                            // The response is recorded before it is sent, so a later callback can
                            // resend it if the socket send fails. This call blocks while a
                            // callback POST holds the semaphore.
                            WithCallbackSemaphoreLock(() =>
                            {
                                lastSentData = response_string;
                                lastSendTime = DateTime.Now;
                            });
                            // This uses the current field, which after a reconnect is the new
                            // socket. When the socket is not open, the response is only kept for a
                            // possible callback.
                            if (ws_native.State == WebSocketState.Open)
                            {
                                // The send is not awaited. Its failures go to LogExceptions, and
                                // the catch below sees only exceptions thrown synchronously.
                                ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(response_string)), WebSocketMessageType.Text, true, source.Token)
                                    .LogExceptions();
                            }
                        }
                        catch (Exception e)
                        {
                            SendCallbackIfRequired();
                            _logger.Error("Error on send response", e);
                        }
                    }
                    
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on handle message", e);
            }
        }

        /// <summary>
        /// Resends the last response only if it was recorded within Settings.Default.timeout
        /// seconds. With a timeout of 30, a response recorded 12 s ago is posted, and one from 45 s
        /// ago is not.
        /// </summary>
        public async Task SendCallbackIfRequired()
        {
            await WithCallbackSemaphoreLockAsync(async () =>
            {
                if ((DateTime.Now - lastSendTime).TotalSeconds <= Settings.Default.timeout)
                {
                    await SendCallback(lastSentData);
                    // Resetting the time to MinValue means each response is posted at most once.
                    // It happens even when the POST failed, because SendCallback handles its own
                    // errors.
                    lastSendTime = DateTime.MinValue;
                }
            });
        }

        /// <summary>
        /// Posts the JSON to the server's callback endpoint with the bearer token. It returns the
        /// response body, or null after logging any failure, including a non-success status from
        /// EnsureSuccessStatusCode.
        /// </summary>
        private async Task<string> SendCallback(string request)
        {
            string url = UrlHelper.CombineUrl(settingsManager.Server, "api/operation/plugin/callback");
            try
            {
                using HttpClient client = new HttpClient();
                _logger.Info("POST to URL: " + url);
                _logger.Info("Request: " + request);
                StringContent httpContent = new StringContent(request, Encoding.UTF8, "application/json");
                client.DefaultRequestHeaders.Add("Authorization", "Bearer "+serviceToken);
                HttpResponseMessage httpResponse = await client.PostAsync(url, httpContent);
                httpResponse.EnsureSuccessStatusCode();
                string content = await httpResponse.Content.ReadAsStringAsync();
                _logger.Info("Response: " + content);
                return content;
            }
            catch (Exception e)
            {
                _logger.Error("Error on send request", e);
            }

            return null;
        }

        /// <summary>
        /// The whole action, including an awaited POST, runs while the semaphore is held, so
        /// concurrent record and resend steps run one after another.
        /// </summary>
        private async Task WithCallbackSemaphoreLockAsync(Func<Task> action)
        {
            try
            {
                await callbackSemaphore.WaitAsync();
                await action();
            }
            finally
            {
                callbackSemaphore.Release();
            }
        }

        /// <summary>
        /// This is the blocking variant. Wait holds the calling thread until the semaphore is free.
        /// </summary>
        private void WithCallbackSemaphoreLock(Action action)
        {
            try
            {
                callbackSemaphore.Wait();
                action();
            }
            finally
            {
                callbackSemaphore.Release();
            }
        }
        
        /// <summary>
        /// Blocks for at most 500 ms while the close handshake runs on the current socket.
        /// Failures, including a timeout, are only logged.
        /// </summary>
        private void Close()
        {
            try
            {
                using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                ws_native.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cancellationTokenSource.Token).LogExceptions().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                _logger.Error("Error on close socket", e);
            }
        }

        /// <summary>
        /// Cancels any connect or receive, then waits for a running InitSocketAsync to finish by
        /// taking its flag. Holding the flag makes new init calls return false, while the socket is
        /// closed and disposed. Afterwards the flag is released and connectionClosing is cleared,
        /// so a later InitSocketAsync can connect with a fresh token source.
        /// </summary>
        public void CloseConnection()
        {
            _logger.Info("Close connection");

            lock (connectionSync)
            {
                // An init that reaches its lock after this point sees the flag and returns false.
                connectionClosing = true;
                try
                {
                    source?.Cancel();
                    source?.Dispose();
                }
                catch (Exception e)
                {
                    _logger.Error("Error on cancel source", e);
                }
                // A null source tells the next InitSocketAsync to create a new one.
                source = null;
            }

            var spinWait = new SpinWait();
            // This spins until no init is in progress, and the CompareExchange that ends the loop
            // also takes the flag for this method.
            while (Interlocked.CompareExchange(ref initSocketInProgress, 1, 0) != 0)
            {
                spinWait.SpinOnce();
            }

            try
            {
                isWebSocketConnected = false;
                var socket = ws_native;
                if (socket != null)
                {
                    try
                    {
                        // The close handshake gets at most 500 ms. The socket is then disposed in
                        // finally, whether the close succeeded or not.
                        using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
                        socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cancellationTokenSource.Token).LogExceptions().GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error on close connection", e);
                    }
                    finally
                    {
                        try
                        {
                            socket.Dispose();
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Error on dispose socket", e);
                        }
                    }
                }
            }
            finally
            {
                // The flag is released before connectionClosing is cleared. No init can start in
                // between, because init checks connectionClosing under the same lock.
                Interlocked.Exchange(ref initSocketInProgress, 0);
                lock (connectionSync)
                {
                    connectionClosing = false;
                }
            }
        }
    }
}
