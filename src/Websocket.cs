/*
 * Keeps a client WebSocket open to a configured server and turns each complete text message into a
 * JSON request. The request's pluginMethod selects host operations on orders, tables, logs or
 * payments, and a JSON reply goes back carrying the request's identifiers. InitSocketAsync builds
 * a bearer token and a connection URI from host restaurant data, connects, and starts
 * ListenSocketAsync in the background. The listener reassembles frames and awaits
 * HandleMessageAsync for each message, so messages from one socket are handled one after another.
 * Order locks share the semaphores and sessions maps: BlockOrder holds a continuous host operation
 * open until UnblockOrder releases it or its timeout passes, and split and payment handlers send
 * their changes through that held operation's service while it exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Utilities;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.DataTransferObjects;
using Brarovo.Front.Api.Data.Device;
using Brarovo.Front.Api.Data.Orders;
using Brarovo.Front.Api.Data.Payments;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.MiriZo.Exceptions;
using Brarovo.Front.Api.MiriZo.Extensions;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.LogSender;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Models;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Orders;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.Troubles;

namespace Brarovo.Front.Api.MiriZo
{
    public class Websocket : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(Websocket));
        /// <summary>
        /// Starts as the settings' WebSocketServer value and is replaced by the value from
        /// GetAndUpdateWebSocketServerAddress on every InitSocketAsync call, so after a connection
        /// attempt it holds the address actually used.
        /// </summary>
        public string Server;
        /// <summary>
        /// These identifiers are static, so every instance shares them. Each InitSocketAsync call
        /// overwrites them from the host restaurant and terminal group, and until then they are
        /// null. They feed the service token, the connection query string, HEALTH_CHECK replies and
        /// error descriptions.
        /// </summary>
        public static string OrganizationId;
        public static string CrmId;
        public static string TerminalId;
        public static string LicenseId;
        /// <summary>
        /// A one-slot semaphore guarding lastSentData and lastSendTime. Both wrappers below take it
        /// with a blocking Wait rather than WaitAsync, so a waiting thread stays blocked while
        /// another holder runs.
        /// </summary>
        private readonly SemaphoreSlim callbackSemaphore = new SemaphoreSlim(1, 1);
        private Uri uri;
        /// <summary>
        /// Written under callbackSemaphore in HandleMessageAsync's finally, just before each reply
        /// is sent. It holds the serialized reply text and, with lastSendTime, the local time of
        /// sending.
        /// </summary>
        private string lastSentData;
        private DateTime lastSendTime;
        /// <summary>
        /// Set true only after ConnectAsync returns and set false only when connecting throws a
        /// WebSocketException; any other failure leaves the previous value.
        /// </summary>
        private bool isWebSocketConnected;
        private readonly SettingsManager settingsManager;
        private readonly OrdersManager ordersManager;
        private readonly TroubleManager troubleManager;
        /// <summary>
        /// Regenerated from the organization, terminal and CRM ids on each InitSocketAsync call. It
        /// is used both for the socket's Authorization header and by SendCallback, and it stays
        /// null until the first init.
        /// </summary>
        private string serviceToken;
        /// <summary>
        /// GetRegisterInfo sets this to null before sending its request, then polls it and returns
        /// the first non-null value it sees within one minute.
        /// </summary>
        private RegisterInfo info;

        /// <summary>
        /// Reports Closed while no socket has been created yet, so callers need no null check.
        /// </summary>
        public WebSocketState State => ws_native?.State ?? WebSocketState.Closed;

        /// <summary>
        /// Falls back to a fixed text when no socket exists; otherwise it passes through the
        /// socket's own value.
        /// </summary>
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
        /// Runs an asynchronous action with callbackSemaphore held for the whole action, including
        /// its awaits. The finally releases the slot even when the action throws, and that
        /// exception then propagates to the caller.
        /// </summary>
        private async Task WithCallbackSemaphoreLockAsync(Func<Task> action)
        {
            try
            {
                callbackSemaphore.Wait();
                await action();
            }
            finally
            {
                callbackSemaphore.Release();
            }
        }

        /// <summary>
        /// Synchronous twin of the method above, used by HandleMessageAsync to update the last-sent
        /// fields. An exception from the action propagates after the release.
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
        
        #region SemophoreHandling

        

        /// <summary>
        /// These maps are keyed by order id. Only BlockOrder and UnblockOrder add or remove
        /// entries, under a lock on semaphores, and the pair is always removed together. The
        /// handlers read sessions without that lock.
        /// </summary>
        private Dictionary<Guid, Semaphore> semaphores = new Dictionary<Guid, Semaphore>();

        /// <summary>
        /// Stores the service handed to the continuous operation that BlockOrder keeps open for the
        /// order. cancelSplitOrder and the payment handlers look it up by order id and, when
        /// present, send their changes through it instead of PluginContext.Operations. It is
        /// concurrent, so it can be read while BlockOrder's pool thread writes it.
        /// </summary>
        private ConcurrentDictionary<Guid, IOperationService> sessions = new ConcurrentDictionary<Guid, IOperationService>();

        #endregion

        /// <summary>
        /// Cancelling first ends the listener's pending receive and any send that uses the shared
        /// token before the socket is closed, and Close uses its own 500 ms token. Every exception
        /// is logged, not thrown, so a second call, where Cancel meets an already disposed source,
        /// only logs an error.
        /// </summary>
        public void Dispose()
        {
            try
            {
                source.Cancel();
                source.Dispose();
                Close();
                callbackSemaphore?.Dispose();
                // Semaphores are disposed in place; their map entries and the stored sessions are
                // not removed here.
                foreach (var s in semaphores)
                {
                    s.Value?.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error on dispose WebSocket",ex);
            }
        }
        
        /// <summary>
        /// Created once per instance and cancelled only by Dispose. Its token goes to ConnectAsync,
        /// the listener and every SendAsync, so a connection attempt after Dispose starts with an
        /// already cancelled token.
        /// </summary>
        CancellationTokenSource source = new CancellationTokenSource();

        /// <summary>
        /// Only stores the managers and the initial server address; no connection exists until
        /// InitSocketAsync is called.
        /// </summary>
        public Websocket(SettingsManager settingsManager, OrdersManager ordersManager, TroubleManager troubleManager)
        {
            _logger.SignedInfo("Start socket");
            
            Server = settingsManager.WebSocketServer;
            this.settingsManager = settingsManager;
            this.ordersManager = ordersManager;
            this.troubleManager = troubleManager;
        }

        /// <summary>
        /// Replaced with a new socket on every InitSocketAsync call. HandleMessageAsync,
        /// GetRegisterInfo and Close read this field, so they act on the latest socket, while each
        /// listener keeps the one it started with.
        /// </summary>
        private ClientWebSocket ws_native;
        /// <summary>
        /// Returns true whether or not the connection succeeded. A WebSocketException is only
        /// logged; any other failure, including a null restaurant or terminal group, is logged and
        /// shown to the host user as an error message. The listener is started in every case, and
        /// on a socket that never opened, or when none exists, it ends on its first pass.
        /// </summary>
        internal async Task<bool> InitSocketAsync()
        {
            _logger.SignedInfo("Init socket start");
            
            try
            {
                // A null restaurant gives null for the first two ids through ?., but the
                // restaurant is fetched again without ?. two lines below. That case therefore
                // still throws into the generic catch before any new socket is made.
                OrganizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
                CrmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
                TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
                LicenseId = PluginContext.Operations.GetHostRestaurant().IikoUid;

                // The same token authorizes both the socket handshake here and SendCallback's HTTP
                // posts.
                serviceToken = PaymentServiceTokenGenerator.GenerateToken(OrganizationId, TerminalId, CrmId);

                // Each call creates a fresh socket and does not close the previous one here. The
                // listener still holding the old socket disposes it once it sees it leave the Open
                // state.
                ws_native = new ClientWebSocket();
                ws_native.Options.SetRequestHeader("Authorization", $"Bearer {serviceToken}");
                // Both the receive and the send buffer are 1 << 16 = 65536 bytes, the same size as
                // the array the listener receives into.
                ws_native.Options.SetBuffer(1 << 16, 1 << 16);
                // Keep-alive frames go out every 10 seconds so an idle connection stays active.
                ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                // The address is fetched again on every connect, so a changed setting takes effect
                // at the next InitSocketAsync call.
                Server = settingsManager.GetAndUpdateWebSocketServerAddress();
                // Values are interpolated as they are, without URL encoding. Server is used as
                // given, so a trailing slash in it would appear before /ws, and version reports
                // the plugin's file version.
                uri = new Uri($"{Server}/ws?organizationId={OrganizationId}&terminalId={TerminalId}&crmId={CrmId}&version={MiriZo.FileVersion}");
                
                _logger.SignedInfo("Connect socket to: '" + uri.ToString() + "'");
                // The shared token is passed in, so a Dispose during the handshake cancels it.
                await ws_native.ConnectAsync(uri, source.Token);

                
                
                // Reached only when ConnectAsync returned without throwing.
                isWebSocketConnected = true;
                _logger.SignedInfo("Connected");
                
                // The user-facing notification is shown only on this success path; the handshake
                // failure branch below shows the host user nothing.
                PluginContext.Operations.AddNotificationMessage("MiriZo: Соединение установлено", "MiriZo");

                _logger.SignedInfo("State: " + ws_native.State.ToString());
            }
            catch (WebSocketException ex)
            {
                _logger.SignedError("Init socket failed", ex);
                isWebSocketConnected = false;
                SendCallbackIfRequired();
            }
            catch (Exception ex)
            {
                _logger.SignedError("Init socket failed", ex);
                PluginContext.Operations.AddErrorMessage("MiriZo: Соединение не установлено. Обратитесь к администратору", "MiriZo");
            }

            try
            {
                // Not awaited: this method returns while the listener keeps running on its own
                // Task, which is passed to LogExceptions.
                ListenSocketAsync(source.Token).LogExceptions();
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
            }
            return true;
        }
        
        /// <summary>
        /// Reads frames from one socket until cancellation, a non-Open state, a Close frame or any
        /// exception; every one of these ends the method, and it never reconnects itself. Each
        /// pass, including one that received a frame, is followed by the one-second delay in
        /// finally. Frames are therefore read at most about once per second, and every exit is also
        /// delayed by a second.
        /// </summary>
        public async Task ListenSocketAsync(CancellationToken token)
        {
            _logger.SignedInfo("Start listen socket");
            // This listener's own socket: a reconnect puts a new one in the field, which only
            // the new listener reads.
            var ws_native = this.ws_native;
            // Decoded pieces of the current message; it is cleared only after a frame marked
            // EndOfMessage has been handled.
            string text = "";
            // Keeps the bytes of a character split between two frames until the rest arrives.
            var decoder = Encoding.UTF8.GetDecoder();
            while (true)
            {
                try
                {
                    // Checked at the top of every pass, so a Dispose is noticed between receives
                    // as well.
                    token.ThrowIfCancellationRequested();

                    _logger.SignedInfo("Socket state: " + ws_native.State.ToString());
                    // A socket still connecting is checked again on the next pass, one second
                    // later, because the finally delay also runs on continue.
                    if (ws_native.State == WebSocketState.Connecting)
                    {
                        continue;
                    }

                    // A new 64 KiB array on each pass; its contents are decoded before the next
                    // pass, so nothing in it needs to survive.
                    ArraySegment<byte> buffer = new ArraySegment<byte>(new byte[65536]);
                    // Closed, Aborted, CloseSent, CloseReceived and None all end the listener here
                    // after it disposes the socket it captured. The field may by then hold a newer
                    // socket, which is left alone.
                    if (ws_native.State != WebSocketState.Open)
                    {
                        ws_native.Dispose();
                        _logger.SignedInfo("Reconnect");
                        return;
                    }

                    if (ws_native.State == WebSocketState.Open)
                    {
                        // Dispose's Cancel on the shared token ends this wait through one of the
                        // catches below.
                        var result = await ws_native.ReceiveAsync(buffer, token);
                        _logger.SignedInfo("Result type: " + result.MessageType.ToString());
                        // A Close frame ends the listener after disposing the socket. Binary
                        // frames match neither branch and are dropped, and the pass ends normally.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            ws_native.Dispose();
                            _logger.SignedInfo("Reconnect");
                            return;
                        }
                        else if (result.MessageType == WebSocketMessageType.Text)
                        {
                            // A multi-byte UTF-8 character split across two frames is completed
                            // by the decoder when its rest arrives.
                            var chars = new char[decoder.GetCharCount(buffer.Array, 0, result.Count)];
                            // Worked example: the two-byte character é is C3 A9. If a frame ends
                            // with C3, GetCharCount and GetChars produce nothing for it and the
                            // decoder keeps the byte; the next frame's A9 then yields the
                            // character. The decoder lives across passes, so a message split
                            // anywhere decodes the same as one sent whole.
                            text += new string(chars, 0, decoder.GetChars(buffer.Array, 0, result.Count, chars, 0));
                            // The whole text so far is logged on every frame, so a message of
                            // several frames appears in the log once per frame, each time longer.
                            _logger.SignedInfo("Receive: (" + result.EndOfMessage.ToString() + "): " + text);
                            if (result.EndOfMessage)
                            {
                                // Awaited, so the next frame is not read until this message's
                                // handler has returned. HandleMessageAsync catches its own
                                // exceptions, so a failing request does not end the listener.
                                await HandleMessageAsync(text);
                                text = "";
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the listener quietly; the finally delay still runs before
                    // it returns.
                    _logger.SignedInfo("Task canceled");
                    return;
                }
                catch (Exception ex)
                {
                    // Any other error, such as a failed receive on a dropped connection, is logged
                    // and ends the listener.
                    Exception innerException = ex.GetInnerException();
                    _logger.SignedError("Error", innerException);
                    _logger.SignedInfo("Reconnect");
                    SendCallbackIfRequired();
                    return;
                }
                finally
                {
                    // Runs after every pass and on every return and is not tied to the token, so
                    // after Dispose the listener still finishes up to a second later.
                    await Task.Delay(1000);
                }
            }
        }
        
        /// <summary>
        /// Parses one message, echoes its identifiers into a reply and runs the case for its
        /// pluginMethod. Exceptions become success=false replies with an errorCode, and the finally
        /// sends the reply on the current socket. Malformed JSON throws before a reply exists and
        /// ends in the outermost catch with a log only. A message that parses to null leaves
        /// canResponse false, so nothing is sent, and a pluginMethod matching no case is answered
        /// with the echoed fields alone.
        /// </summary>
        private async Task HandleMessageAsync(string text)
        {
            try
            {
                _logger.SignedInfo("Handle message: " + text);
                var request = JsonConvert.DeserializeObject<WebSocketRequest>(text);
                // Gates the send in finally; it becomes true only once a response object exists to
                // serialize.
                bool canResponse = false;
                WebSocketResponse response = null;
                if (request != null)
                {
                    // The echoed id lets the server pair this reply with its request. The same id
                    // is also stored in payment data and later used to recognise a repeated
                    // payment request.
                    response = new WebSocketResponse()
                    {
                        id = request.id,
                        pluginMethod = request.pluginMethod,
                        pluginModuleId = request.pluginModuleId,
                        organizationId = request.organizationId,
                        crmId = request.crmId,
                        terminalId = request.terminalId,
                        pluginName = request.pluginName
                    };

                    canResponse = true;
                }

                try
                {
                    switch (request.pluginMethod)
                    {
                        // The log cases only delegate to LogSenderProvider and reply with an empty
                        // data object; any exception from them is mapped by the outer catches
                        // below.
                        case "GET_LOG":
                            await LogSenderProvider.SendLogFilesByRequest(request);
                            response.success = true;
                            response.data = new { };
                            break;
                        case "GET_LOG_TEXT":
                            await LogSenderProvider.SendLogTextByRequest(request);
                            response.success = true;
                            response.data = new { };
                            break;
                        // Needs no request data; it reports the plugin file version, the host
                        // application version and the CRM id.
                        case "HEALTH_CHECK":
                            response.success = true;
                            response.data = new
                            {
                                plugin_version = MiriZo.FileVersion,
                                core_version = PluginContext.Integration.GetApplicationVersion(),
                                crmId = CrmId
                            };
                            break;
                        case "getOrderInfo":
                            // A missing orderId key makes GetValue return null and ToString throw,
                            // so that request ends in the outer generic catch with INTERNAL_ERROR.
                            // An empty string instead gets INVALID_INPUT here.
                            string infoOrderIdRaw = request.data.GetValue("orderId").ToString();
                            if(string.IsNullOrEmpty(infoOrderIdRaw))
                            {
                                response.success = false;
                                response.description = "Не передан orderId";
                                response.data = new { errorCode = "INVALID_INPUT" };
                            }
                            else
                            {
                                if (!Guid.TryParse(infoOrderIdRaw, out var orderId))
                                {
                                    response.success = false;
                                    response.description = $"Некорректный формат orderId={infoOrderIdRaw}. Должен быть Guid";
                                    response.data = new { errorCode = "INVALID_INPUT" };
                                }
                                else
                                {
                                    var orderFromPluginContext = PluginContext.Operations.TryGetOrderById(orderId); // можем брать из контекста, так как метод только для плагина и контекст обновляется
                                    if(orderFromPluginContext == null)
                                    {
                                        response.success = false;
                                        response.description = $"Не найден заказ с id {orderId}";
                                        response.data = new { errorCode = "ORDER_NOT_FOUND" };
                                    }
                                    else
                                    {
                                        ordersManager.AddOrder(orderId); //добавляем в заказы, которые нужно отслеживать, чтобы блокировать их изменение
                                        // The order is read straight from the host, and
                                        // OrderConverter shapes it into the reply.
                                        response.data = OrderConverter.ConvertToOrder(orderFromPluginContext);
                                        response.success = true;
                                        response.description = "Успешно";
                                    }
                                }
                            }

                            break;
                        case "getTables":
                            // Flattens every section's tables into one list, copying the section
                            // name onto each entry. A restaurant with no sections or tables is
                            // answered with success and an empty list.
                            List<object> tables = new List<object>();
                            foreach (var section in PluginContext.Operations.GetRestaurantSections())
                            {
                                foreach (var table in section.Tables)
                                {
                                    tables.Add(new
                                    {
                                        tableName = table.Name,
                                        tableNumber = table.Number,
                                        tableId = table.Id,
                                        seatingCapacity = table.SeatingCapacity,
                                        sectionName = section.Name
                                    });
                                }
                            }

                            response.success = true;
                            response.description = "Успешно";
                            response.data = new { tables = tables };
                            break;
                        case "getOrders":
                            Guid tableId;
                            // A missing withClosed defaults to "false". bool.TryParse accepts true
                            // or false in any letter case and rejects anything else, such as 1,
                            // which gets INVALID_INPUT.
                            var withClosedRaw = request.data.GetValue("withClosed")?.ToString() ?? "false";
                            var tableIdRaw = request.data.GetValue("tableId")?.ToString();
                            if (string.IsNullOrEmpty(tableIdRaw))
                            {
                                response.success = false;
                                response.description = "Не передан orderId";
                                response.data = new { errorCode = "INVALID_INPUT" };
                                //ОШИБКА
                            }
                            else
                            {
                                if (!Guid.TryParse(tableIdRaw, out tableId))
                                {
                                    response.success = false;
                                    response.description = $"Некорректный формат orderId={tableIdRaw}. Должен быть Guid";
                                    response.data = new { errorCode = "INVALID_INPUT" };
                                    // ОШИБКА
                                }
                                else
                                {
                                    if (!bool.TryParse(withClosedRaw, out var withClosed))
                                    {
                                        response.success = false;
                                        response.description = $"Некорректный формат orderId={withClosedRaw}. Должен быть bool";
                                        response.data = new { errorCode = "INVALID_INPUT" };
                                        //ОШИБКА
                                    }
                                    else
                                    {
                                        // && binds tighter than ||, so the first filter reads New
                                        // or Bill or (withClosed and not Deleted). With withClosed
                                        // false only New and Bill orders pass; with true every
                                        // status except Deleted passes. Only orders seated at the
                                        // requested table then remain.
                                        List<IOrder> orders = PluginContext.Operations.GetOrders().Where(x =>
                                                                                                             x.Status == OrderStatus.New ||
                                                                                                             x.Status ==
                                                                                                             OrderStatus.Bill
                                                                                                             || withClosed &&
                                                                                                             x.Status !=
                                                                                                             OrderStatus
                                                                                                                .Deleted)
                                                                                                         .Where(x =>
                                                                                                                    x.Tables
                                                                                                                     .Any(y =>
                                                                                                                              y
                                                                                                                                  .Id ==
                                                                                                                              tableId))
                                                                                                         .ToList();

                                        response.success = true;
                                        response.description = "Успешно";
                                        // Sums are sent as whole hundredths by casting ResultSum
                                        // times 100 to int, which drops anything finer: 123.456
                                        // becomes 12345, and remainsSum subtracts processed
                                        // payments first. externalId is the order's parent
                                        // external data, which splitOrder sets on the child orders
                                        // it creates. reserveWaitingTime is zero without a reserve
                                        // and null when the reserve lookup returns null.
                                        response.data = new
                                        {
                                            orders = orders.Select(x => new
                                            {
                                                orderId = x.Id,
                                                externalId = PluginContext.Operations
                                                                          .TryGetOrderExternalDataByKey(x,
                                                                                                        "parent"),
                                                waiterId = x.Waiter?.Id.ToString(),
                                                completed = x.Status == OrderStatus.Closed,
                                                fullSum = (int)(x.ResultSum * 100),
                                                remainsSum = (int)((x.ResultSum - x.ProcessedPaymentsSum) * 100),
                                                orderTime = x.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                                                isReserved = x.ReserveId.HasValue,
                                                reserveWaitingTime = x.ReserveId.HasValue
                                                                         ? PluginContext.Operations
                                                                                        .GetReserveById(x.ReserveId
                                                                                                         .Value)
                                                                                       ?.Duration
                                                                         : TimeSpan.Zero
                                            }).ToList()
                                        };
                                        // ОК
                                    }
                                }
                            }

                            break;
                        case "lockOrder":
                            // duration is parsed before orderId is checked, so a non-integer
                            // duration fails with INTERNAL_ERROR even when orderId is also bad; a
                            // missing duration means 300 seconds. The error replies in this case
                            // set no errorCode.
                            var orderIdRaw = request.data.GetValue("orderId").ToString();
                            var duration = int.Parse(request.data.GetValue("duration")?.ToString() ?? "300");
                            if (string.IsNullOrEmpty(orderIdRaw))
                            {
                                response.success = false;
                                response.description = "Не передан orderId";
                                // ОШИБКА
                            }
                            else
                            {
                                if (!Guid.TryParse(orderIdRaw, out var orderIdGuid))
                                {
                                    response.success = false;
                                    response.description = $"Некорректный формат orderId={orderIdRaw}. Должен быть Guid";
                                    //ОШИБКА
                                }
                                else
                                {
                                    var order = PluginContext.Operations.TryGetOrderById(orderIdGuid);
                                    if (order == null)
                                    {
                                        response.success = false;
                                        response.description = $"Не найден заказ с id {orderIdGuid}";
                                        //ОШИБКА
                                    }
                                    else
                                    {
                                        // An order already locked is released first, and this
                                        // thread then sleeps one second before the order is
                                        // touched again.
                                        if (sessions.ContainsKey(orderIdGuid))
                                        {
                                            UnblockOrder(order.Id);
                                            Thread.Sleep(1000);
                                        } 
                                        
                                        // The order is re-read after each change so the next call
                                        // gets its current state; the same pattern recurs
                                        // throughout the handlers below.
                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                        PluginContext.Operations.ChangeOrderComment("Order editing by Sbertips...", order,
                                                                                    CredentialsHelper.GetCredentials());
                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                        // The lock is taken on a pool thread that is not awaited.
                                        // The reply reports success at once and may be sent before
                                        // BlockOrder has stored its session.
                                        Task.Run(() =>
                                        {
                                            try
                                            {
                                                BlockOrder(order, duration);
                                                response.success = true;
                                            }
                                            catch (Exception exception)
                                            {
                                                response.success = false;
                                                response.description = exception.Message;
                                                response.data = new { };
                                            }
                                        });
                                        response.success = true;
                                        response.description = "Заказ успешно заблокирован";
                                        
                                    }
                                }
                            }
                            
                            break;
                        case "unlockOrder":
                            // Same parsing rules as lockOrder: a missing key throws into
                            // INTERNAL_ERROR, and an empty or non-Guid value gets a reply without
                            // errorCode.
                            var unlockOrderIdRaw = request.data.GetValue("orderId").ToString();
                            if (string.IsNullOrEmpty(unlockOrderIdRaw))
                            {
                                response.success = false;
                                response.description = "Не передан orderId";
                                // ОШИБКА
                            }
                            else
                            {
                                if (!Guid.TryParse(unlockOrderIdRaw, out var orderIdGuid))
                                {
                                    response.success = false;
                                    response.description = $"Некорректный формат orderId={unlockOrderIdRaw}. Должен быть Guid";
                                    //ОШИБКА
                                }
                                else
                                {
                                    var order = PluginContext.Operations.TryGetOrderById(orderIdGuid);
                                    if (order == null)
                                    {
                                        response.success = false;
                                        response.description = $"Не найден заказ с id {orderIdGuid}";
                                        //ОШИБКА
                                    }
                                    else
                                    {
                                        // An order with no stored session counts as already
                                        // unlocked and is answered with success.
                                        if (!sessions.ContainsKey(orderIdGuid))
                                        {
                                            response.success = true;
                                            response.description = $"Заказ уже разблокирован";
                                        }
                                        else
                                        {
                                            UnblockOrder(order.Id);
                                            response.success = true;
                                            response.description = "Заказ успешно разблокирован";
                                        }
                                    }
                                }
                            }

                            break;
                        case "cancelSplitOrder":
                            // Undoes a split. After the checks below, bills are cancelled, every
                            // item of the child order goes back to the parent, the child is
                            // deleted, and its id is removed from the parent's child list. A
                            // missing childOrderId key throws and ends as INTERNAL_ERROR.
                            var childOrderIdRaw = request.data.GetValue("childOrderId").ToString();
                            if (string.IsNullOrEmpty(childOrderIdRaw))
                            {
                                response.success = false;
                                response.description = "Не передан childOrderId";
                                response.data = new { errorCode = "INVALID_INPUT" };
                                // ОШИБКА
                            }
                            else
                            {
                                if (!Guid.TryParse(childOrderIdRaw, out var childOrderId))
                                {
                                    response.success = false;
                                    response.description =
                                        $"Некорректный формат childOrderId={childOrderIdRaw}. Должен быть Guid";
                                    response.data = new { errorCode = "INVALID_INPUT" };
                                    //ОШИБКА
                                }
                                else
                                {
                                    var childOrder = PluginContext.Operations.TryGetOrderById(childOrderId);
                                    if (childOrder == null)
                                    {
                                        response.success = false;
                                        response.description = $"Не найден заказ с childOrderId {childOrderId}";
                                        response.data = new { errorCode = "ORDER_NOT_FOUND" };
                                        //ОШИБКА
                                    }
                                    else
                                    {
                                        if (childOrder.Status == OrderStatus.Closed)
                                        {
                                            response.success = false;
                                            response.description = $"Заказ с childOrderId {childOrderId} уже закрыт";
                                            response.data = new { errorCode = "ORDER_ALREADY_CLOSED" };
                                            //ОШИБКА
                                        }
                                        else
                                        {
                                            // Bill cancelling, item moves and the deletion go
                                            // through the child's held session when the child is
                                            // locked, otherwise through PluginContext.Operations.
                                            // Reads and the final external-data write use
                                            // PluginContext.Operations.
                                            IOperationService os = PluginContext.Operations;
                                            if (sessions.TryGetValue(childOrderId, out var childSession))
                                            {
                                                os = childSession;
                                            }

                                            // The parent is found and checked before anything
                                            // is changed, so a missing or closed parent leaves
                                            // the child as it was.
                                            var parentOrderId =
                                                PluginContext.Operations.TryGetOrderExternalDataByKey(childOrder,
                                                    "parent");
                                            // A child without parent data makes Guid.Parse(null)
                                            // throw ArgumentNullException, which ends as
                                            // INTERNAL_ERROR.
                                            var parentOrder =
                                                PluginContext.Operations.GetOrderById(Guid.Parse(parentOrderId));
                                            if (parentOrder.Status == OrderStatus.Closed)
                                            {
                                                response.success = false;
                                                response.description = $"Родительский заказ уже закрыт";
                                                response.data = new { errorCode = "ORDER_ALREADY_CLOSED" };
                                                // This break leaves the switch and skips all the
                                                // changes below; the reply carries
                                                // ORDER_ALREADY_CLOSED.
                                                break;
                                            }

                                            // The child's bill is cancelled before the parent's,
                                            // and each order is re-read after its bill is
                                            // cancelled so the moves see its current state.
                                            if (childOrder.Status == OrderStatus.Bill)
                                            {
                                                os.CancelBill(childOrder,
                                                              CredentialsHelper.GetCredentials());
                                                childOrder =
                                                    PluginContext.Operations.GetOrderById(childOrder.Id);
                                            }

                                            if (parentOrder.Status == OrderStatus.Bill)
                                            {
                                                os.CancelBill(parentOrder,
                                                              CredentialsHelper.GetCredentials());
                                                parentOrder =
                                                    PluginContext.Operations.GetOrderById(parentOrder.Id);
                                            }

                                            // ToList takes a snapshot because each move changes
                                            // the child's item list. Cast throws if any item is
                                            // not an IOrderCookingItem.
                                            foreach (var orderItem in childOrder.Items.Cast<IOrderCookingItem>().ToList())
                                            {
                                                // The target guest is the parent's first guest whose
                                                // name equals the item's guest name; when none
                                                // matches, null is passed as the guest.
                                                os.MoveOrderItemToAnotherOrder(orderItem, childOrder,
                                                                               parentOrder.Guests.FirstOrDefault(
                                                                                   x => x.Name ==
                                                                                        ((IOrderRootItem)orderItem)
                                                                                        .Guest?.Name), parentOrder,
                                                                               CredentialsHelper.GetCredentials());
                                                // Re-read after every move so the next move and its
                                                // guest lookup use the parent's latest state.
                                                parentOrder = PluginContext.Operations.GetOrderById(parentOrder.Id);
                                            }

                                            childOrder = PluginContext.Operations.GetOrderById(childOrder.Id);
                                            // The child is deleted only after all of its items
                                            // have been moved out.
                                            os.DeleteOrder(childOrder, CredentialsHelper.GetCredentials());
                                            var childData = PluginContext.Operations
                                                                         .TryGetOrderExternalDataByKey(PluginContext.Operations
                                                                                                           .GetOrderById(parentOrder
                                                                                                                        .Id), "data");
                                            // The parent's data key holds a JSON array of child
                                            // order ids. With children A and B, cancelling A
                                            // writes ["A","B"] back as ["B"]. No stored list
                                            // counts as an empty one, and removing an id that is
                                            // not present changes nothing.
                                            var childOrders = childData == null
                                                                  ? new List<Guid>()
                                                                  : JsonConvert.DeserializeObject<List<Guid>>(childData);
                                            childOrders.Remove(childOrder.Id);
                                            PluginContext.Operations.AddOrderExternalData("data",
                                                                                          new ExternalDataItem(
                                                                                               JsonConvert
                                                                                                  .SerializeObject(
                                                                                                       childOrders), true),
                                                                                          PluginContext.Operations
                                                                                                       .GetOrderById(parentOrder
                                                                                                                    .Id),
                                                                                          CredentialsHelper
                                                                                             .GetCredentials());
                                            response.success = true;
                                            response.data = OrderConverter.ConvertToOrder(parentOrder, dnumber: true);
                                        }
                                    }
                                }
                            }

                            break;
                        // The three methods share one path: validate the order, and for splitOrder
                        // move the listed items into a new child order. An external payment is
                        // then added, spread over per-register orders when the host requires it,
                        // and fully covered orders are paid when payNewOrder is set. success is
                        // set true up front, so a path that only breaks replies with success; the
                        // finally releases any lock on the requested order.
                        case "payOrder":
                        case "printFiscalReceipt":
                        case "splitOrder":
                            _logger.SignedInfo("Operation: " + request.pluginMethod);
                            response.success = true;
                            // This conversion and the session lookup run before the inner try, so
                            // an exception here goes to the outer catches and the finally that
                            // unblocks the order is not reached.
                            var data = request.data.ToObject<PaymentRequest>();
                            
                            IOperationService operations = PluginContext.Operations;
                            // Writes use the order's held session when one exists; reads still go
                            // through PluginContext.Operations.
                            if (sessions.TryGetValue(data.orderId, out var orderSession))
                            {
                                operations = orderSession;
                            }
                            try
                            {
                                // Rejected with a plain Exception, which the inner catch answers
                                // with this message.
                                if(request.pluginMethod == "payOrder" && data.items != null)
                                {
                                    throw new Exception("Некорректный формат запроса, используйте partiallyPayOrder");
                                }
                                var orderId = data.orderId;
                                // The payment type is matched by its exact name from settings. If
                                // no type matches, the request fails before anything changes; the
                                // catch below answers it with PAYMENT_ERROR and this message.
                                var payment_type = PluginContext.Operations.GetPaymentTypes().FirstOrDefault(a => a.Name == Settings.Default.payment_type);
                                var drasarenPurchaseId = data.drasarenPurchaseId;
                                if (payment_type == null)
                                {
                                    throw new ErrorCodeException("Неправильные настройки плагина, перепроверьте тип оплаты", "PAYMENT_TYPE_NOT_FOUND");
                                }
                                IOrder order = PluginContext.Operations.GetOrderById(orderId);
                                // Amounts arrive in hundredths, so amount / 100 is compared with
                                // the order's sums. A discounted order, whose ResultSum differs
                                // from FullSum, may only be paid in full: FullSum 200, ResultSum
                                // 180 and amount 9000 give 90 < 180 and
                                // DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED. An amount of 0
                                // skips this check and the next.
                                if(data.amount > 0 && order.ResultSum != order.FullSum && data.amount / 100 < order.ResultSum)
                                {
                                    response.success = false;
                                    response.description = "Частичная оплата для заказа со скидкой не поддерживается";
                                    response.data = new { errorCode = "DISCOUNTED_ITEM_PARTIAL_PAYMENT_NOT_ALLOWED" };
                                    break;
                                }

                                // Without items, the amount must equal what is still unpaid.
                                // ResultSum 500 with 200 processed needs amount 30000; 25000 is
                                // answered with PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY.
                                if (data.amount > 0 && data.amount / 100 != order.ResultSum - order.ProcessedPaymentsSum && data.items == null)
                                {
                                    response.success = false;
                                    response.description = "Частичная оплата без указаний позиций не поддерживается";
                                    response.data = new { errorCode = "PAY_AMOUNT_NOT_EQUAL_SUM_TO_PAY" };
                                    break;
                                }
                                // Only splitOrder cancels an existing bill here, through the held
                                // session when there is one, before items are moved.
                                if (order.Status == OrderStatus.Bill && request.pluginMethod == "splitOrder")
                                {
                                    operations.CancelBill(order,
                                                        CredentialsHelper
                                                           .GetCredentials());
                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                }

                                // A closed order holding a payment of the configured type whose
                                // stored data carries this request's id is a repeat of a request
                                // already paid. It is answered with success and the order, so
                                // retries do not fail; any other closed order gets ORDER_CLOSED.
                                if (order.Status == OrderStatus.Closed)
                                {
                                    // The stored payment data is the JSON written by
                                    // AddExternalPaymentItem below, read from CustomData or else
                                    // CardNumber; text that is not such JSON throws here.
                                    if(order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id
                                                                          && x.AdditionalData is CardPaymentItemAdditionalData cardData
                                                                          && JsonConvert.DeserializeObject<PaymentData>(cardData.CustomData ?? cardData.CardNumber)?.id == request.id) != null)
                                    {
                                        response.data = new
                                        {
                                            orders = new List<Order>()
                                            {
                                                OrderConverter.ConvertToOrder(order)
                                            }
                                        };
                                        break;
                                    }
                                    else
                                    {
                                        // ORDER_CLOSED and ORDER_DELETED are thrown as
                                        // ErrorCodeException but land in the inner generic catch.
                                        // Since response.data is still null at this point, the
                                        // reply is PAYMENT_ERROR with this message, unless that
                                        // catch rethrows and the outer catch sends the exception's
                                        // own code.
                                        throw new ErrorCodeException("Заказ уже закрыт", "ORDER_CLOSED");
                                    }
                                }
                                else if (order.Status == OrderStatus.Deleted)
                                {
                                    throw new ErrorCodeException("Заказ удален", "ORDER_DELETED");
                                }
                                // From here on response.data is not null, so the inner catch keeps
                                // whatever it holds instead of substituting PAYMENT_ERROR.
                                // Branches that fail with a specific code set response.data before
                                // throwing.
                                response.data = new object();
                                // Stays null unless splitOrder moves items; when set, it replaces
                                // order and orderId as the target of the payment.
                                IOrder childOrder = null;
                                // Splitting happens only for splitOrder with items and an amount
                                // no larger than the order sum; splitOrder without items goes on
                                // to pay the whole order.
                                if (request.pluginMethod == "splitOrder" && data.amount / 100 <= order.ResultSum && data.items != null)
                                {
                                    _logger.SignedInfo("splitOrder");
                                    decimal splitOrderSum = 0;
                                    // The first pass only checks, so nothing moves if it fails.
                                    // Every listed item must exist and have at least the requested
                                    // quantity, and quantity times price must add up to the
                                    // amount. With two of an item at 150 and one at 100 the sum is
                                    // 400, so the amount must be 40000.
                                    foreach (var request_item in data.items)
                                    {
                                        var item = order.Items.Cast<IOrderCookingItem>()
                                                        .FirstOrDefault(x => x.Id == request_item.id);
                                        if (item == null)
                                            throw new Exception($"Не найдена позиция с ID {request_item.id}");
                                        if (item.Amount < request_item.quantity)
                                            throw new Exception(
                                                $"Неверное количество оплачиваемой позиции {request_item.id.ToString()}. В заказе только {item.Amount}");
                                        // An item that is not an IOrderProductItem has no price
                                        // and adds 0.
                                        splitOrderSum += (request_item.quantity * (item as IOrderProductItem)?.Price) ?? 0;
                                    }

                                    if (splitOrderSum != data.amount / 100)
                                    {
                                        throw new Exception($"Сумма по позициям не сходится");
                                    }

                                    // The second pass moves items: a partial quantity is first
                                    // split off into a new item, while a full quantity moves the
                                    // item itself. The child order is created on the first move
                                    // with the parent's guest names, tables and waiter and no
                                    // items.
                                    foreach (var request_item in data.items)
                                    {
                                        IOrderCookingItem item = order.Items.Cast<IOrderCookingItem>()
                                                        .FirstOrDefault(x => x.Id == request_item.id);
                                        
                                        if(request_item != null && request_item.quantity < item.Amount)
                                        {
                                            // The split uses the waiter's credentials and returns
                                            // the split-off part, which is re-read from the
                                            // refreshed order before it is moved.
                                            var new_item = operations.SplitOrderCookingItem(request_item.quantity,
                                                                              PluginContext.Operations
                                                                                           .GetOrderById(order.Id), item,
                                                                              CredentialsHelper
                                                                                 .GetCredentials(order.Waiter));
                                            if (childOrder == null)
                                            {
                                                childOrder = OrderConverter.CreateOrder(new List<CreateItem>(),
                                                                                        order.Guests
                                                                                             .Select(x => x.Name)
                                                                                             .ToList(),
                                                                                        order.Tables.ToList(),
                                                                                        order.Waiter);         
                                            }

                                            // Records which original item the split part came
                                            // from; SaveNewItemId decides which order holds the
                                            // record.
                                            SaveNewItemId(new_item.Id, item.Id, order, operations);
                                            order = PluginContext.Operations.GetOrderById(order.Id);
                                            new_item = order.Items.Cast<IOrderCookingItem>()
                                                         .FirstOrDefault(x => x.Id == new_item.Id);
                                            // As in cancelSplitOrder, the target guest is matched
                                            // by name, here in the child order, and no match
                                            // passes null.
                                            operations.MoveOrderItemToAnotherOrder(new_item,
                                                                                   PluginContext.Operations
                                                                                                .GetOrderById(order.Id),
                                                                                   childOrder.Guests.FirstOrDefault(x =>
                                                                                       x.Name ==
                                                                                       ((IOrderRootItem)item).Guest
                                                                                       ?.Name),
                                                                                   PluginContext.Operations
                                                                                                .GetOrderById(childOrder.Id),
                                                                                   CredentialsHelper.GetCredentials());
                                        }
                                        else if (request_item != null)
                                        {
                                            if (childOrder == null)
                                            {
                                                childOrder = OrderConverter.CreateOrder(new List<CreateItem>(),
                                                                                        order.Guests
                                                                                             .Select(x => x.Name)
                                                                                             .ToList(),
                                                                                        order.Tables.ToList(),
                                                                                        order.Waiter);
                                            }
                                            operations.MoveOrderItemToAnotherOrder(item,
                                                                                   PluginContext.Operations
                                                                                                .GetOrderById(order.Id),
                                                                                   childOrder.Guests.FirstOrDefault(x =>
                                                                                       x.Name ==
                                                                                       ((IOrderRootItem)item).Guest
                                                                                       ?.Name),
                                                                                   PluginContext.Operations
                                                                                                .GetOrderById(childOrder.Id),
                                                                                   CredentialsHelper.GetCredentials());
                                        }
                                    }
                                }

                                // Links the orders both ways: the child's id is appended to the
                                // parent's data list, and the parent's id is stored under parent
                                // on the child. From here on order and orderId refer to the child,
                                // so the payment goes to it, while data.orderId still names the
                                // original order for the finally and the reply.
                                if (childOrder != null)
                                {
                                    var childData = PluginContext.Operations
                                                                 .TryGetOrderExternalDataByKey(PluginContext.Operations
                                                                                                   .GetOrderById(order.Id),
                                                                                               "data");
                                    var childOrders = childData == null
                                                          ? new List<Guid>()
                                                          : JsonConvert.DeserializeObject<List<Guid>>(childData);
                                    childOrders.Add(childOrder.Id);
                                    operations.AddOrderExternalData("data", new ExternalDataItem(JsonConvert.SerializeObject(childOrders), true), PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                                    operations.AddOrderExternalData("parent", new ExternalDataItem(orderId.ToString(), true), PluginContext.Operations.GetOrderById(childOrder.Id), CredentialsHelper.GetCredentials());
                                        order = PluginContext.Operations.GetOrderById(childOrder.Id);
                                        orderId = childOrder.Id;
                                }
                                if (request.pluginMethod == "payOrder") // в случае payOrder нужно сразу закрыть, так как метод устаревший
                                {
                                    _logger.SignedInfo("payNewOrder = true");
                                    data.payNewOrder = true;
                                }

                                // printFiscalReceipt ignores the requested amount and pays
                                // whatever is unpaid: ResultSum 500 with payments of 200 gives
                                // amount 30000.
                                if (request.pluginMethod == "printFiscalReceipt")
                                {
                                    _logger.SignedInfo("printFiscalReceipt = true");
                                    data.printFiscalReceipt = true;
                                    data.amount = (int)((order.ResultSum - order.Payments.Sum(a => a.Sum)) * 100);
                                }

                                if(data != null)
                                {
                                    // With an amount of 0 or less, or with none of the three flags
                                    // set, nothing is paid and the reply keeps success and the
                                    // empty data object.
                                    if(data.amount > 0)
                                    {
                                        if(data?.printFiscalReceiptAfterSplit == true || data?.payNewOrder == true || data?.printFiscalReceipt == true)
                                        {
                                            _logger.SignedInfo("Check for split");
                                            // The host decides whether the order must be split
                                            // between cash registers before payment. The result
                                            // also supplies the point of sale named in the payment
                                            // data.
                                            CheckSplitResultDto checkSplitResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                                            if (checkSplitResult.CheckSplitRequiredResult == CheckSplitRequiredResult.SplitRequired)
                                            {
                                                _logger.SignedInfo("CheckSplitRequired");
                                                // The amount is spread over the resulting orders in
                                                // list order, each taking the smaller of what is
                                                // left and its own unpaid sum. Amount 50000 over
                                                // orders owing 300 and 250 gives 300 to the first,
                                                // leaving 20000, and 200 to the second.
                                                IReadOnlyList<IOrder> ordersList = operations.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(orderId), CredentialsHelper.GetCredentials());
                                                List<Order> splitOrders = new List<Order>();
                                                for (int i=0;  i < ordersList.Count; i++)
                                                {
                                                    var currOrder = ordersList[i];

                                                    // Re-checked for each order so the payment data and
                                                    // the converted order carry that order's point of
                                                    // sale.
                                                    checkSplitResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(currOrder.Id));
                                                    decimal amount = Math.Min(data.amount / 100, currOrder.ResultSum - currOrder.Payments.Sum(a => a.Sum));
                                                    _logger.SignedInfo($"AddExternalPaymentItem {amount}");
                                                    // An order with nothing left to take gets no payment
                                                    // but is still listed and checked for full payment.
                                                    if (amount == 0m)
                                                    {
                                                        _logger.SignedInfo($"Sum is 0, continue");
                                                    }
                                                    else
                                                    {
                                                        // The payment data JSON holds the request id, the
                                                        // point-of-sale name and the purchase id. The
                                                        // request id is what the closed-order check above
                                                        // matches on a repeat, and the payment type is
                                                        // looked up by name again here.
                                                        operations.AddExternalPaymentItem(amount, data?.payNewOrder ?? false,
                                                            new CardPaymentItemAdditionalData(
                                                                null,
                                                                JsonConvert.SerializeObject(
                                                                    new PaymentData
                                                                    {
                                                                        id = request.id,
                                                                        name = checkSplitResult?.PointOfSale?.Name,
                                                                        drasarenPurchaseId = drasarenPurchaseId
                                                                    })), null,
                                                            PluginContext.Operations.GetPaymentTypes()
                                                                         .FirstOrDefault(a =>
                                                                                             a.Name ==
                                                                                             Settings.Default
                                                                                                     .payment_type),
                                                            PluginContext.Operations.GetOrderById(currOrder.Id),
                                                            CredentialsHelper.GetCredentials());
                                                    }
                                                    // What this order took is subtracted from the
                                                    // amount, in hundredths, before the next order is
                                                    // served.
                                                    data.amount -= (int)(amount * 100);
                                                    var orderWithPayment = PluginContext.Operations.GetOrderById(currOrder.Id);
                                                    splitOrders.Add(OrderConverter.ConvertToOrder(PluginContext.Operations.GetOrderById(currOrder.Id), pos: checkSplitResult.PointOfSale));
                                                    // Only an order whose payments now cover its
                                                    // ResultSum is fiscalised, unless it already was
                                                    // before payment, and is paid when payNewOrder is
                                                    // set; otherwise it is left open and logged.
                                                    if (orderWithPayment.Payments.Sum(a => a.Sum) >= orderWithPayment.ResultSum)
                                                    {
                                                        if(data.printFiscalReceiptAfterSplit || data.printFiscalReceipt)
                                                        {
                                                            if (orderWithPayment.IsFiscalizedBeforePayment)
                                                            {
                                                                _logger.SignedInfo("Заказ уже фискализирован");
                                                            }
                                                            else
                                                            {
                                                                operations.PrintFiscalChequeBeforePaymentOrder(orderWithPayment, true, CredentialsHelper.GetCredentials());
                                                            }

                                                            orderWithPayment = PluginContext.Operations.GetOrderById(orderWithPayment.Id);
                                                        }
                                                        if (data.payNewOrder)
                                                        {
                                                            _logger.SignedInfo($"payOrder");
                                                            try
                                                            {
                                                                operations.PayOrder(orderWithPayment, true, CredentialsHelper.GetCredentials());
                                                            }
                                                            catch (EntityAlreadyInUseException)
                                                            {
                                                                _logger.SignedError("Заказ заблокирован");
                                                                response.success = false;
                                                                response.description = "Заказ заблокирован";
                                                                response.data = new { errorCode = "ORDER_BLOCKED" };
                                                                PluginContext.Operations.AddErrorMessage("DRASAREN - заказ заблокирован. Необходимо выйти из заказа.", "DRASAREN");
                                                                return; // the failure is the answer; the finally blocks release the order and send it
                                                            }
                                                            catch (PaymentActionFailedException ex)
                                                            {
                                                                // Rethrown as is, this lands in the inner generic
                                                                // catch, not in the PaymentActionFailedException
                                                                // catch further out, unless the inner catch rethrows
                                                                // it.
                                                                _logger.SignedInfo($"PaymentActionFailedException: {ex.ToString()}. Details: {ex.Details}");
                                                                throw;
                                                            }
                                                            catch (Exception exception)
                                                            {
                                                                _logger.SignedError("Error", exception);
                                                                orderWithPayment = PluginContext.Operations.GetOrderById(currOrder.Id);
                                                                
                                                                // If the configured payment was already processed
                                                                // externally, the original exception is rethrown.
                                                                // Otherwise a new Exception with only its message is
                                                                // thrown, so the inner catch sees a plain Exception.
                                                                if (orderWithPayment.Payments.FirstOrDefault(x => x.Type.Name == Settings.Default.payment_type)?.IsProcessedExternally ?? false)
                                                                {
                                                                    throw exception;
                                                                }
                                                                throw new Exception(exception.Message);
                                                            }

                                                            // Paying a child order may complete its parent;
                                                            // CheckAndCloseParentOrder decides.
                                                            CheckAndCloseParentOrder(PluginContext.Operations.GetOrderById(orderWithPayment.Id), operations);
                                                        }
                                                        else
                                                        {
                                                            // Without payNewOrder a fully covered order is not
                                                            // paid here; the host user is notified instead.
                                                            _logger.SignedInfo("PayOrder manually");
                                                            // если нет плагина, то пусть сам делает, но оповестим
                                                            PluginContext.Operations.AddNotificationMessage($"DRASAREN: Заказ {orderWithPayment.Number} - Оплачен", "DRASARENPlugin");
                                                        }
                                                    }
                                                    else
                                                    {
                                                        _logger.SignedInfo($"Skip PayOrder. Payments.Sum(a => a.Sum): {orderWithPayment.Payments.Sum(a => a.Sum)}");
                                                    }
                                                }
                                                // printFiscalReceipt replies with every order from
                                                // the split marked printed, whether or not it was
                                                // fiscalised in this call; payOrder and splitOrder
                                                // reply with the converted split orders.
                                                response.success = true;
                                                switch (request.pluginMethod)
                                                {
                                                    case "printFiscalReceipt":
                                                        response.data = new
                                                        {
                                                            orderId = data.orderId,
                                                            orders = ordersList.Select(x => new { orderId = x.Id, printed = true })
                                                        };
                                                        break;
                                                    case "payOrder":
                                                        response.data = new { splitOrders = splitOrders };
                                                        break;
                                                    case "splitOrder":
                                                        response.data = new { splitOrders = splitOrders };
                                                        break;
                                                }

                                            }
                                            else
                                            {
                                                // The single-order path. An existing external
                                                // payment of the configured type with the same sum
                                                // is reused; otherwise waiting payments are cleared
                                                // and a new payment is added if it fits. The order
                                                // is then paid once covered.
                                                var external_amount = data.amount / 100;
                                                _logger.SignedInfo("Check for split not required");
                                                _logger.SignedInfo($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                                _logger.SignedInfo($"Check for payment with type {payment_type.Id} and amount {data.amount}");
                                                // Matches the first payment of the configured type
                                                // by type id, whatever its status. A waiting one
                                                // with the same sum is deleted and re-added so its
                                                // stored data carries this request's id; one in any
                                                // other status is left as it is.
                                                var externalPayment = order.Payments.FirstOrDefault(a => ((a.Type.Id == payment_type.Id)));
                                                if (externalPayment != null && externalPayment.Sum == (external_amount))
                                                {
                                                    _logger.SignedInfo($"ExternalPaymentItem with status '{externalPayment.Status}' on sum {external_amount} exists");
                                                    if (externalPayment.Status == PaymentStatus.Waiting)
                                                    {
                                                        _logger.SignedInfo("Change ExternalPaymentItemCustomData");
                                                        operations.DeleteExternalPaymentItem(externalPayment,
                                                                                                    PluginContext.Operations
                                                                                                                .GetOrderById(order
                                                                                                                    .Id),
                                                                                                    CredentialsHelper
                                                                                                       .GetCredentials());
                                                        operations.AddExternalPaymentItem(external_amount,
                                                            data?.payNewOrder ?? false,
                                                            new CardPaymentItemAdditionalData(
                                                                null, JsonConvert.SerializeObject(
                                                                    new PaymentData
                                                                    {
                                                                        id = request.id,
                                                                        name = checkSplitResult?.PointOfSale?.Name,
                                                                        drasarenPurchaseId = drasarenPurchaseId
                                                                    })), null,
                                                            PluginContext.Operations.GetPaymentTypes()
                                                                .FirstOrDefault(a => a.Name ==
                                                                                        Settings.Default.payment_type),
                                                            PluginContext.Operations.GetOrderById(orderId),
                                                            CredentialsHelper
                                                                .GetCredentials());
                                                    }

                                                    _logger.SignedInfo($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                                }
                                                else
                                                {
                                                    // Every waiting payment is deleted, of any type; a
                                                    // failure on one is logged and the rest are still
                                                    // tried.
                                                    foreach (var item in order.Payments.Where(a => (a.Status == PaymentStatus.Waiting)))
                                                    {
                                                        try
                                                        {
                                                            _logger.SignedInfo($"Delete: {item.Type.Name}");
                                                            operations.DeletePaymentItem(item,
                                                                                                PluginContext
                                                                                                   .Operations.GetOrderById(order
                                                                                                                               .Id),
                                                                                                CredentialsHelper.GetCredentials());
                                                        }
                                                        catch (Exception e)
                                                        {
                                                            _logger.SignedError("Error", e);
                                                        }
                                                    }

                                                    order = PluginContext.Operations.GetOrderById(order.Id);
                                                    // The new payment is added only if it fits.
                                                    // ResultSum 1000 with 400 already paid takes an
                                                    // amount of 50000, since 400 + 500 ≤ 1000; because
                                                    // 900 is still below 1000, the host user is told it
                                                    // was a partial payment.
                                                    if (order.Payments.Sum(a => a.Sum) + external_amount <= order.ResultSum)
                                                    {
                                                        _logger.SignedInfo($"AddExternalPaymentItem {external_amount}");

                                                        operations.AddExternalPaymentItem(external_amount,
                                                            data?.payNewOrder ?? false,
                                                            new CardPaymentItemAdditionalData(
                                                                null, JsonConvert.SerializeObject(
                                                                    new PaymentData
                                                                    {
                                                                        id = request.id,
                                                                        name = checkSplitResult?.PointOfSale?.Name,
                                                                        drasarenPurchaseId = drasarenPurchaseId
                                                                    })), null,
                                                            PluginContext.Operations.GetPaymentTypes()
                                                                .FirstOrDefault(a => a.Name ==
                                                                                        Settings.Default.payment_type),
                                                            PluginContext.Operations.GetOrderById(orderId),
                                                            CredentialsHelper
                                                                .GetCredentials());
                                                        // Both sums come from the order read before the
                                                        // payment was added, so this compares the same
                                                        // figures as the check above.
                                                        if (order.Payments.Sum(a => a.Sum) + external_amount < order.ResultSum)
                                                        {
                                                            PluginContext.Operations.AddNotificationMessage($"DRASAREN: Заказ {order.Number}" + $" - Внесена частичная оплата {external_amount} рублей", "DRASARENPlugin");
                                                        }
                                                    }
                                                    else if (order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id) is var existingPayment && existingPayment != null && existingPayment.Sum == external_amount)
                                                    {
                                                        // Reached when the amount does not fit but a payment
                                                        // of the configured type with exactly this sum
                                                        // already exists; it is refreshed as above when
                                                        // still waiting.
                                                        _logger.SignedInfo($"ExternalPaymentItem with status '{existingPayment.Status}' on sum {external_amount} exists.");
                                                        if (existingPayment.Status == PaymentStatus.Waiting)
                                                        {
                                                            _logger.SignedInfo("Change ExternalPaymentItemCustomData");
                                                            operations.DeleteExternalPaymentItem(existingPayment, PluginContext.Operations.GetOrderById(order.Id),
                                                            CredentialsHelper.GetCredentials());
                                                            operations.AddExternalPaymentItem(external_amount,
                                                data?.payNewOrder ?? false,
                                                new CardPaymentItemAdditionalData(
                                                    null, JsonConvert.SerializeObject(
                                                        new PaymentData
                                                        {
                                                            id = request.id,
                                                            name = checkSplitResult?.PointOfSale?.Name,
                                                            drasarenPurchaseId = drasarenPurchaseId
                                                        })), null,
                                                PluginContext.Operations.GetPaymentTypes()
                                                    .FirstOrDefault(a => a.Name ==
                                                                            Settings.Default
                                                                                    .payment_type),
                                                PluginContext.Operations.GetOrderById(orderId),
                                                CredentialsHelper
                                                    .GetCredentials());
                                                        }
                                                        _logger.SignedInfo($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                                    }
                                                    else
                                                    {
                                                        // data.amount is positive on this path, so the
                                                        // outcome depends only on the unpaid remainder. With
                                                        // something unpaid the reply is SUM_IS_GREATER, and
                                                        // the message gives that remainder as the largest
                                                        // allowed sum; otherwise the reply is
                                                        // ORDER_HAS_ANOTHER_PAYMENTS. Both set response.data
                                                        // before throwing, so the inner catch keeps the
                                                        // code.
                                                        if (data.amount > 0)
                                                        {
                                                            if (order.ResultSum - order.Payments.Sum(a => a.Sum) > 0)
                                                            {
                                                                response.data = new { errorCode = ErrorCode.SUM_IS_GREATER.ToString(), crm_id = CrmId };
                                                                throw new Exception("The sum received is greater than the order sum. Max available sum - " + (order.ResultSum - order.Payments.Sum(a => a.Sum)));
                                                            }
                                                        }
                                                        response.data = new { errorCode = ErrorCode.ORDER_HAS_ANOTHER_PAYMENTS.ToString(), crm_id = CrmId };
                                                        throw new Exception("Невозможно добавить оплату в заказу, в заказе уже есть другие оплаты");
                                                    }
                                                }

                                                // Re-read by orderId, which names the child after a
                                                // split. paymentItem is kept to decide below whether
                                                // a payment failure is rethrown.
                                                order = PluginContext.Operations.GetOrderById(orderId);
                                                var paymentItem = order.Payments.FirstOrDefault(x => x.Type.Name == Settings.Default.payment_type);
                                                _logger.SignedInfo($"Check for sum");
                                                // Fiscalisation and payment follow the same rules as
                                                // in the per-register loop above, using the
                                                // refreshed order.
                                                if (order.Payments.Sum(a => a.Sum) >= order.ResultSum)
                                                {
                                                    if (data.printFiscalReceiptAfterSplit || data.printFiscalReceipt)
                                                    {
                                                        if (order.IsFiscalizedBeforePayment)
                                                        {
                                                            _logger.SignedInfo("Заказ уже фискализирован");
                                                        }
                                                        else
                                                        {
                                                            operations.PrintFiscalChequeBeforePaymentOrder(order, true, CredentialsHelper.GetCredentials());
                                                        }
                                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                                    }
                                                    if (data.payNewOrder)
                                                    {
                                                        _logger.SignedInfo($"payOrder");
                                                        try
                                                        {
                                                            operations.PayOrder(PluginContext.Operations.GetOrderById(orderId), true,
                                                                                CredentialsHelper.GetCredentials());
                                                        }
                                                        catch (EntityAlreadyInUseException)
                                                        {
                                                            _logger.SignedError("Заказ заблокирован");
                                                            response.success = false;
                                                            response.description = "Заказ заблокирован";
                                                            response.data = new { errorCode = "ORDER_BLOCKED" };
                                                            PluginContext.Operations.AddErrorMessage("DRASAREN - заказ заблокирован. Необходимо выйти из заказа.", "DRASAREN");
                                                            return; // the failure is the answer; the finally blocks release the order and send it
                                                        }
                                                        catch (PaymentActionFailedException ex)
                                                        {
                                                            _logger.SignedError("Error", ex);
                                                            // When the configured payment is not processed
                                                            // externally, the failure becomes the reply, with
                                                            // the CRM id and the exception's message, details
                                                            // and reason; response.data keeps the object it
                                                            // already holds.
                                                            if (paymentItem != null && paymentItem.IsProcessedExternally)
                                                            {
                                                                throw ex;
                                                            }
                                                            else
                                                            {
                                                                response.success = false;
                                                                response.description = $"crmId: {CrmId} {ex.Message} {ex.Details} {ex.Reason}";
                                                                response.data = response.data == null ? new { errorCode = "PAYMENT_ERROR" } : response.data;
                                                                PluginContext.Operations.AddErrorMessage("DRASAREN - ошибка оплаты. " + ex.Message, "DRASAREN");// ошибка
                                                                return; // the failure is the answer; the finally blocks release the order and send it
                                                            }
                                                        }
                                                        catch (Exception exception)
                                                        {
                                                            if (paymentItem != null && paymentItem.IsProcessedExternally)
                                                            {
                                                                throw exception;
                                                            }
                                                            else
                                                            {
                                                                throw new Exception(exception.Message);
                                                            }
                                                        }

                                                        // Paying a child order may complete its parent;
                                                        // CheckAndCloseParentOrder decides.
                                                        CheckAndCloseParentOrder(PluginContext.Operations.GetOrderById(orderId), operations);
                                                    }
                                                    else
                                                    {
                                                        _logger.SignedInfo($"PayOrder manually");
                                                    }
                                                }
                                                else
                                                {
                                                    _logger.SignedInfo($"Skip PayOrder {order.Number}");
                                                }

                                                // The reply is built from data.orderId, the order
                                                // named in the request, even when the payment went
                                                // to a split child; splitOrder adds the child's id
                                                // when one was created.
                                                order = PluginContext.Operations.GetOrderById(data.orderId);
                                                response.success = true;
                                                switch (request.pluginMethod)
                                                {
                                                    case "printFiscalReceipt":
                                                        response.data = new { orderId = data.orderId, printed = true };
                                                        break;
                                                    case "payOrder":
                                                        response.data = OrderConverter.ConvertToOrder(order);
                                                        break;
                                                    case "splitOrder":
                                                        response.data = OrderConverter.ConvertToOrder(PluginContext.Operations
                                                                                                                   .GetOrderById(data
                                                                                                                                .orderId),
                                                                                                      childOrderId: childOrder == null
                                                                                                                        ? (Guid?)
                                                                                                                        null
                                                                                                                        : childOrder
                                                                                                                            .Id);
                                                        break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (EntityAlreadyInUseException ex)
                            {
                                // An order in use elsewhere is answered with ORDER_BLOCKED and an
                                // error message to the host user.
                                _logger.SignedInfo(ex.ToString());
                                _logger.SignedError("Заказ заблокирован");
                                response.success = false;
                                response.description = "Заказ заблокирован";
                                response.data = new { errorCode = "ORDER_BLOCKED" };
                                PluginContext.Operations.AddErrorMessage("DRASAREN - заказ заблокирован. Необходимо выйти из заказа.", "DRASAREN");
                            }
                            catch (Exception ex)
                            {
                                _logger.SignedError("Error", ex);
                                // The requested order is re-read. If it holds an externally
                                // processed payment of the configured type, the exception goes on
                                // to the outer catches, which pick the code from its type.
                                // Otherwise the reply is PAYMENT_ERROR, unless response.data
                                // already holds something.
                                var paymentItem = PluginContext.Operations.TryGetOrderById(data?.orderId ?? Guid.Empty)?.Payments.FirstOrDefault(x => x.Type.Name == Settings.Default.payment_type); 
                                if(paymentItem != null && paymentItem.IsProcessedExternally)
                                {
                                    throw ex;
                                }
                                else
                                {
                                    response.success = false;
                                    response.description = ex.Message;
                                    response.data = response.data == null ? new { errorCode = "PAYMENT_ERROR" } : response.data;
                                    PluginContext.Operations.AddErrorMessage("DRASAREN - ошибка оплаты. " + ex.Message, "DRASAREN");// ошибка
                                }
                            }
                            finally
                            {
                                // Runs on every exit from the inner try, including break and
                                // return. An order that was never locked is just not found in the
                                // map, and the order released is the one named in the request, not
                                // a split child.
                                UnblockOrder(data.orderId);
                            }
                            break;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancellation leaves the reply as it stands, and the finally still sends
                    // it.
                    _logger.SignedInfo("Task canceled");
                }
                catch (PaymentActionFailedException ex)
                {
                    // Reached only by exceptions thrown outside the payment case's own catches or
                    // rethrown by them. Each catch here sets success false and a fixed errorCode,
                    // except ErrorCodeException, which supplies its own.
                    _logger.SignedError("PaymentActionFailedException", ex);
                    response.success = false;
                    response.description = $"crmId: {CrmId} {ex.Message} {ex.Details} {ex.Reason}";
                    response.data = new { errorCode = "PAYMENT_ERROR" };
                    PluginContext.Operations.AddErrorMessage("JaltarioTips - ошибка оплаты. " + ex.Message, "JaltarioTips");// ошибка
                }
                catch (EntityAlreadyInUseException)
                {
                    _logger.SignedError("Заказ заблокирован");
                    response.success = false;
                    response.description = "Заказ заблокирован";
                    response.data = new { errorCode = "ORDER_BLOCKED" };
                    PluginContext.Operations.AddErrorMessage("JaltarioTips - заказ заблокирован. Необходимо выйти из заказа.", "JaltarioTips");
                }
                catch (ErrorCodeException ex)
                {
                    // Of these two catches, only payOrder failures are shown to the host user.
                    if (request.pluginMethod == "payOrder")
                    {
                        PluginContext.Operations.AddErrorMessage("JaltarioTips: " + ex.Message, "JaltarioTips");
                    }
                    _logger.SignedError("Error", ex);
                    response.success = false;
                    response.description = ex.Message;
                    response.data = new { errorCode = ex.errorCode };
                }
                catch (Exception ex)
                {
                    if (request.pluginMethod == "payOrder")
                    {
                        PluginContext.Operations.AddErrorMessage("JaltarioTips: " + ex.Message, "JaltarioTips");
                    }
                    _logger.SignedError("Error", ex);
                    response.success = false;
                    response.description = ex.Message;
                    response.data = new { errorCode = "INTERNAL_ERROR" };
                }
                finally
                {
                    _logger.SignedInfo("Finally HandleMessage");
                    // The reply is serialized with null members omitted and recorded as the last
                    // sent data. It is sent on the socket currently in the field only if that
                    // socket is open, and dropped otherwise. The send is not awaited, so its
                    // failures are passed to LogExceptions rather than to the catch below.
                    if (canResponse)
                    {
                        string response_string = JsonConvert.SerializeObject(response, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
                        _logger.SignedInfo("Reponse: " + response_string);
                        try
                        {
                            // Only the record of the last reply is taken under callbackSemaphore;
                            // the send itself runs outside it.
                            WithCallbackSemaphoreLock(() =>
                            {
                                lastSentData = response_string;
                                lastSendTime = DateTime.Now;
                            });

                            if (ws_native.State == WebSocketState.Open)
                            {
                                ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(response_string)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                            }
                        }
                        catch (Exception ex)
                        {
                            SendCallbackIfRequired();
                            _logger.SignedError("Error", ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Last resort for anything thrown before the reply exists or inside the finally:
                // it is logged and nothing is sent.
                _logger.SignedError("Error", ex);
            }
        }

        /// <summary>
        /// Locks an order by holding a continuous host operation open. The semaphore starts at zero
        /// with a maximum of one, so WaitOne inside the operation blocks until UnblockOrder
        /// releases it or the given seconds pass. With 300 the operation stays open up to five
        /// minutes, and with 0 it ends at once. A negative value makes a TimeSpan that WaitOne
        /// rejects by throwing.
        /// </summary>
        private void BlockOrder(IOrder order, int seconds)
        {
            Semaphore sm = new Semaphore(0, 1);
            lock (semaphores)
            {
                // Any earlier lock of the same order is released and removed first. C# locks are
                // re-entrant, so UnblockOrder can take the same lock here, and the Add that
                // follows never meets a duplicate key.
                UnblockOrder(order.Id);
                semaphores.Add(order.Id, sm);
            }
            // The service passed into the operation is what sessions stores, so changes sent
            // through it belong to this held operation.
            PluginContext.Operations.ExecuteContinuousOperation(os =>
            {
                // The comment is written through the held service before the session is published.
                os.ChangeOrderComment("Order editing by DrasarenRest...", order,
                                      CredentialsHelper.GetCredentials());
                // Stored only while this lock is still the order's current one, so an unlock that
                // came first leaves no session behind.
                lock (semaphores)
                {
                    if (semaphores.TryGetValue(order.Id, out var current) && current == sm)
                    {
                        sessions[order.Id] = os;
                    }
                }
                // Blocks this operation's thread; a Release from UnblockOrder ends the wait early.
                sm.WaitOne(TimeSpan.FromSeconds(seconds));
                // If UnblockOrder already ran, or a newer lock of the order replaced this one, the
                // map no longer holds this semaphore and cleanup is skipped here. Without this
                // check, a semaphore would be disposed twice, or the newer lock's entries removed.
                lock (semaphores)
                {
                    if(semaphores.TryGetValue(order.Id, out var current) && current == sm) {
                        current?.Dispose();
                        semaphores.Remove(order.Id);
                        sessions.TryRemove(order.Id, out _);
                    }
                }
            });
        }

        /// <summary>
        /// Wakes the BlockOrder waiting on the order's semaphore, then disposes the semaphore and
        /// removes both map entries, all under the lock; an unknown id does nothing. A Release
        /// error is logged, and cleanup still runs in finally.
        /// </summary>
        private void UnblockOrder(Guid id)
        {
            lock (semaphores)
            {
                if (semaphores.TryGetValue(id, out var sm))
                {
                    try
                    {
                        sm?.Release();
                        
                    }
                    catch (Exception e)
                    {
                        _logger.SignedError("Error", e);
                    }
                    finally
                    {
                        sm?.Dispose();
                        semaphores.Remove(id);
                        sessions.TryRemove(id, out _);
                    }
                }
            }
            
        }

        // временное решение для правильного сохранения id позиций:
        // если у заказа есть parent, id сохраняются в родительский заказ
        private void SaveNewItemId(Guid newId, Guid oldId, IOrder order, IOperationService os)
        {
            // Walks up the parent chain recursively until it reaches an order with no parent.
            // There it stores the new item id as a key whose value is the old item id, through the
            // given service. With child C whose parent is P, and P without a parent, splitting an
            // item of C records the pair on P.
            var orderParent = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "parent");
            if (orderParent == null)
            {
                os.AddOrderExternalData(newId.ToString(),
                                        new ExternalDataItem(oldId.ToString(), true),
                                        PluginContext.Operations.GetOrderById(order.Id),
                                        CredentialsHelper.GetCredentials());
            } else
            {
                SaveNewItemId(newId, oldId, PluginContext.Operations.GetOrderById(Guid.Parse(orderParent)), os);
            }
        }

        /// <summary>
        /// Closes the parent of a just-paid order once the split is complete. The parent must have
        /// a ResultSum of 0 and a stored child list in which every child is Closed; it is then paid
        /// through the given service. With parent P and children [C1, C2], paying C2 while C1 is
        /// Closed pays P; if C1 is still open, nothing happens.
        /// </summary>
        private void CheckAndCloseParentOrder(IOrder order, IOperationService operations)
        {
            _logger.SignedInfo($"Check parent order for order {order.Id.ToString()}");
            var parent = PluginContext.Operations.TryGetOrderExternalDataByKey(order, "parent");
            _logger.SignedInfo($"Parent order is is {parent}");
            // An order without parent data was never split off and is left alone.
            if (!string.IsNullOrEmpty(parent))
            {
                var parentOrder = PluginContext.Operations.GetOrderById(Guid.Parse(parent));
                // A parent whose ResultSum is not zero is left open.
                if (parentOrder.ResultSum == 0)
                {
                    var childData = PluginContext.Operations.TryGetOrderExternalDataByKey(parentOrder, "data");
                    _logger.SignedInfo($"Check all child orders: {childData}");
                    // Without a stored child list nothing is closed.
                    if (childData != null)
                    {
                        var childOrders = JsonConvert.DeserializeObject<List<Guid>>(childData);
                        foreach (var childOrderId in childOrders)
                        {
                            if (PluginContext.Operations.GetOrderById(childOrderId).Status != OrderStatus.Closed)
                            {
                                _logger.SignedInfo($"{childOrderId} State is {PluginContext.Operations.GetOrderById(childOrderId).Status}");
                                return;
                            }
                        }
                        _logger.SignedInfo($"Close parent order");
                        operations.PayOrder(parentOrder, true, CredentialsHelper.GetCredentials());
                    }
                }
            }
        }


        /// <summary>
        /// Sends a get_register_info request with a fresh rid on the current socket, then polls the
        /// info field once a second for up to one minute and returns null on timeout. Thread.Sleep
        /// blocks the calling thread between polls. Any exception, such as a null cafe session or
        /// user, is rethrown as OperationCanceledException carrying the original message.
        /// </summary>
        public async Task<RegisterInfo> GetRegisterInfo()
        {
            try
            {
                // Cleared first so an answer left over from an earlier call is not returned.
                info = null;
                var restaurant = PluginContext.Operations.GetHostRestaurant();
                var user = PluginContext.Operations.GetCurrentUser();
                var cafe = PluginContext.Operations.GetCafeSessions().FirstOrDefault();
                _logger.SignedInfo("GetRegisterInfo");
                var requestJson = JsonConvert.SerializeObject(new
                {
                    rid = Guid.NewGuid(),
                    method = "get_register_info",
                    data = new RegisterInfo()
                    {
                        restaurant_uuid = restaurant.IikoUid,
                        shift_id = cafe.Number,
                        type = "iikoRMS",
                        Guid_owner = user.Id
                    }
                });
                _logger.SignedInfo("Send request via socket: " + requestJson);
                
                await ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(requestJson)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                while (stopWatch.Elapsed < TimeSpan.FromMinutes(1))
                {
                    if (info != null)
                    {
                        return info;
                    }
                    Thread.Sleep(1000);
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex);
                throw new OperationCanceledException(ex.Message);
            }
        }

        /// <summary>
        /// Posts the request JSON to the callback path under settingsManager.Server with the
        /// service token, using a new HttpClient that is disposed after the call. On a success
        /// status it returns JsonConvert's serialization of the response's HttpContent object. Any
        /// failure, including a non-success status raised by EnsureSuccessStatusCode, is logged and
        /// gives null.
        /// </summary>
        private async Task<string> SendCallback(string request)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    _logger.SignedInfo("SendCallback" + "\r\n" + request);
                    var content = new StringContent(request, Encoding.UTF8, "application/json");
                    client.DefaultRequestHeaders.Add("Authorization", $"Bearer {serviceToken}");
                    var response = await client.PostAsync(LogSender.Helpers.UrlHelper
                                                                    .CombineUrl(settingsManager.Server,
                                                                        "api/operation/plugin/callback"), content);
                    response.EnsureSuccessStatusCode();
                    var responseContents = response.Content;
                    _logger.SignedInfo("Successfull");
                    return JsonConvert.SerializeObject(responseContents);
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Callback failed", ex);
            }
            return null;
        }
        
        public async Task SendCallbackIfRequired()
        {
        }
        
        /// <summary>
        /// Blocks for at most 500 ms on the close handshake of the socket currently in the field; a
        /// timeout or a null socket ends in the log here, not in an exception.
        /// </summary>
        private void Close()
        {
            try
            {
                using (var tokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
                {
                    ws_native.CloseAsync(WebSocketCloseStatus.NormalClosure, "", tokenSource.Token)
                               .LogExceptions().GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error on close socket", ex);
            }
        }
    }
}
