using System;
using System.Net;
using System.Net.Sockets;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Models.ReqResp;
using Brarovo.Front.Api.MiriZo.Orders;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.Troubles;
using Brarovo.Front.Api.MiriZo.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Front.Api.MiriZo.Tests
{
    /// <summary>
    /// A fresh host stand-in with the plug-in's services built as MiriZo.InitServices builds them
    /// (MiriZo itself needs a licence and WPF, so it is not created).
    /// </summary>
    public sealed class PluginServices : IDisposable
    {
        public readonly InMemoryHost Host = InMemoryHost.Install();
        public readonly User Manager;
        public readonly SettingsManager SettingsManager;
        public readonly OrderChangeNotificationManager OrderChangeNotificationManager;
        public readonly TroubleManager TroubleManager;
        public readonly OrdersSessionsManager OrdersSessionsManager;
        public readonly CommandHandlerFactory CommandHandlerFactory;

        public PluginServices(Action<InMemoryHost> setUp = null)
        {
            Manager = Host.AddUser("Manager", SettingsSecretWrapper.DefaultPin);
            // The settings file lives in the new host's configs folder: read it again from there.
            Settings.Default.Reload();
            setUp?.Invoke(Host);
            SettingsManager = new SettingsManager(MiriZo.moduleId, typeof(MiriZo).Namespace, Array.Empty<string>());
            SettingsManager.Init();
            OrderChangeNotificationManager = new OrderChangeNotificationManager();
            OrderChangeNotificationManager.Init();
            TroubleManager = new TroubleManager(SettingsManager);
            OrdersSessionsManager = new OrdersSessionsManager();
            CommandHandlerFactory = new CommandHandlerFactory(SettingsManager, OrderChangeNotificationManager, TroubleManager, OrdersSessionsManager);
        }

        /// <summary>Runs one command through the handler the factory gives and answers its result as the JSON the service gets.</summary>
        public JObject Run(string method, object data = null, Guid? requestId = null)
        {
            var request = new WebSocketRequest { id = requestId ?? Guid.NewGuid(), pluginMethod = method, data = data == null ? null : JObject.FromObject(data) };
            var result = CommandHandlerFactory.GetHandler(request).Handle(request).GetAwaiter().GetResult();
            return JObject.Parse(JsonConvert.SerializeObject(result));
        }

        /// <summary>A port on 127.0.0.1 that nothing listens on now.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            OrdersSessionsManager.Dispose();
            TroubleManager.Dispose();
            OrderChangeNotificationManager.Dispose();
            SettingsManager.Dispose();
        }
    }
}
