/*
 * Adds the websocket server address to terminal settings syncing and serves as the address
 * provider for the clients it creates. The address starts out as the stored setting. On the main
 * terminal, Init swaps it for any value from cloud settings. CheckSettingsFile is a static
 * recovery step that moves config files aside when reading settings fails.
 */
using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Properties;
using System;
using System.IO;

namespace Brarovo.Front.Api.MiriZo.Setting
{
    public class SettingsManager : TerminalSettingsSyncer, IPaymentServiceAddressProvider
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SettingsManager));

        private readonly SettingsClient settingsClient;
        private readonly CloudSettingsClient cloudSettingsClient;

        public string Server => WebSocketServer.StartsWith("ws") ? "http" + WebSocketServer.Substring(2) : WebSocketServer;
        public string WebSocketServer { get; private set; } = Settings.Default.websocket_server;

        public SettingsManager(int moduleId, string serviceName, params string[] syncSettingsNames) : base(moduleId, serviceName, syncSettingsNames)
        {
            settingsClient = new SettingsClient(this);
            cloudSettingsClient = new CloudSettingsClient();
        }

        /// <summary>
        /// Reading a setting throws when the config file is corrupt. In that case every file in the
        /// configs directory is renamed to "*.bac", so the next read starts without them. A backup
        /// left by an earlier recovery gives way to the new one.
        /// </summary>
        public static void CheckSettingsFile()
        {
            try
            {
                _logger.Info("Checking if SETTINGS IS CORRECT");
                var check = Settings.Default.websocket_server;
            }
            catch (Exception ex)
            {
                _logger.Error("Файл настроек испорчен, пересоздаем", ex);

                foreach (var file in Directory.GetFiles(PluginContext.Integration.GetConfigsDirectoryPath()))
                {
                    // File.Delete does nothing when no .bac file exists. Removing an existing one
                    // is required, because File.Move fails when its target is already there.
                    File.Delete(file + ".bac");
                    File.Move(file, file + ".bac");
                }
            }
        }


        public void Init()
        {
            // Only the main terminal asks for cloud settings; other terminals keep the stored
            // address. This parameterless Init is a separate overload from the base Init that
            // takes settings.
            if (IsMainTerminal)
            {
                GetAndUpdateWebSocketServerAddress();
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            settingsClient?.Dispose();
            cloudSettingsClient?.Dispose();
        }

        public string GetAndUpdateWebSocketServerAddress()
        {
            string resultServerAddress = Settings.Default.websocket_server;

            try
            {
                // Falls back in two ways. The stored address is kept when the cloud call throws,
                // and also when it returns null or a null websocket_server.
                resultServerAddress = cloudSettingsClient.GetCloudSettings()?.websocket_server ?? Settings.Default.websocket_server;
            }
            catch (Exception ex)
            {
                _logger.Error("Error on get cloud settings", ex);
            }

            // Assigned on every call, so a failed lookup resets WebSocketServer to the stored
            // setting.
            WebSocketServer = resultServerAddress;

            return WebSocketServer;
        }
    }
}
