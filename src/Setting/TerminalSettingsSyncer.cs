/*
 * Keeps chosen properties of Settings.Default the same across the terminals of a group. The main
 * terminal applies its initial settings, pushes them to the other terminals and answers
 * GetSettings requests with the synced names. Other terminals register a SetSettings handler and
 * pull from the main terminal when they start. Settings are matched to properties by name through
 * reflection and converted to each property's type, and each batch is saved once.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.Data.Common;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Brarovo.Front.Api.MiriZo.Setting
{
    public abstract class TerminalSettingsSyncer : IDisposable
    {
        private readonly Type settingsType = Settings.Default.GetType();
        /// <summary>
        /// Public property names of the settings type, used by CheckSettingsNames to reject unknown
        /// names.
        /// </summary>
        private readonly List<string> settingsPropertiesNames;
        private readonly List<string> syncSettingsNames = new List<string>();
        /// <summary>
        /// Dispose pops and disposes every entry, so the last one pushed is released first.
        /// </summary>
        protected readonly Stack<IDisposable> Subscriptions = new Stack<IDisposable>();

        protected readonly int ModuleId;
        protected readonly string ServiceName;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(TerminalSettingsSyncer));
        private const string sendSettingsOperationName = "SetSettings";
        private const string getSettingsOperationName = "GetSettings";

        protected readonly string OrganizationId;
        protected readonly string CrmId;
        protected readonly string TerminalId;
        protected readonly bool IsMainTerminal;

        public TerminalSettingsSyncer(int moduleId, string serviceName, params string[] syncSettingsNames)
        {
            ModuleId = moduleId;
            ServiceName = serviceName;
            // A null params array becomes an empty list. With no names, GetSettings answers with
            // an empty JSON object.
            this.syncSettingsNames = syncSettingsNames?.ToList() ?? new List<string>();

            settingsPropertiesNames = settingsType.GetProperties().Select(x => x.Name).ToList();

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            // When no host restaurant is returned, OrganizationId and CrmId stay null.
            OrganizationId = restaurant?.DepartmentId.ToString();
            CrmId = restaurant?.CrmId.ToString();
            TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            var hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
            IsMainTerminal = hostTerminalSettings.IsMainTerminal;
        }

        public virtual void Init(Dictionary<string, object> initSettings = null)
        {
            // With a null dictionary, ?. yields null and the comparison is false, so nothing is
            // logged.
            if (initSettings?.Count > 0)
                _logger.Info("Init with settings");

            // Validation runs before anything is applied or registered. An unknown name in either
            // list stops Init, so no external operation is registered. For example, names {"a",
            // "bogus"}, where only "a" is a property, log "bogus" and return. When every name is
            // valid, CheckSettingsNames returns an empty string and Init goes on.
            var checkSyncSettingsNames = CheckSettingsNames(syncSettingsNames);
            if (!String.IsNullOrEmpty(checkSyncSettingsNames))
            {
                _logger.Error("Invalid sync settings names: " + checkSyncSettingsNames);
                return;
            }

            var checkInitSettingsNames = CheckSettingsNames(initSettings?.Keys.ToList());
            if (!String.IsNullOrEmpty(checkInitSettingsNames))
            {
                _logger.Error("Invalid init settings names: " + checkInitSettingsNames);
                return;
            }

            if (IsMainTerminal)
            {
                if (initSettings != null && initSettings.Count > 0)
                {
                    ApplySettings(initSettings);
                    // Pushes the same dictionary that was just applied locally.
                    SendSettingsToSecondaryTerminals(initSettings);
                }

                // The main terminal answers GetSettings with the current values of the sync names
                // and ignores the request payload.
                PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, getSettingsOperationName, ctx => GetSettings());
            }
            else
            {
                // A secondary terminal applies its own initial settings first, so values pulled
                // from the main terminal afterwards overwrite any shared names.
                if (initSettings?.Count > 0)
                {
                    ApplySettings(initSettings);
                }

                // Registered before the pull, so this terminal can already accept pushes from the
                // main terminal.
                PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, sendSettingsOperationName, ctx => ApplySettingsFromMainTerminal(ctx.Item1));
                GetAndApplySettingsFromMainTerminal();
            }
        }

        public virtual void Dispose()
        {
            while (this.Subscriptions.Count > 0)
            {
                this.Subscriptions.Pop().Dispose();
            }
        }

        protected void SendSettingsToSecondaryTerminals(Dictionary<string, object> settings)
        {
            _logger.Info("Sync Settings: " + JsonConvert.SerializeObject(PluginContext.Operations.GetHostTerminalsGroup(), new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }));

            // Collects the id of every group's main terminal. Those terminals are skipped, so
            // settings go only to the other members of the host group.
            var mainTerminals = PluginContext.Operations.GetTerminalsGroups().Select(g => g.MainTerminal?.Id).Where(g => g != null).ToList();
            var terminals = PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup());
            foreach (var terminal in terminals)
            {
                // Each terminal has its own try, so a failure on one terminal does not stop
                // sending to the rest.
                try
                {
                    if (mainTerminals.Contains(terminal.Id))
                        continue;

                    var settingsStr = JsonConvert.SerializeObject(settings);
                    _logger.Info("Sending settings to " + terminal.Name + ": " + settingsStr);
                    PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName, sendSettingsOperationName, settingsStr, terminal);
                }
                catch (Exception ex)
                {
                    _logger.Error("Error on send settings to terminal " + terminal.Name, ex);
                }
            }
        }

        protected void ApplySettings(IReadOnlyDictionary<string, object> settings)
        {
            // Null throws. An empty dictionary is accepted and saves nothing.
            if (settings == null)
            {
                _logger.Error("Set settings failed. Settings are empty");
                throw new ArgumentNullException(nameof(settings));
            }

            // Records whether any property was written, so a batch where every setting failed, or
            // an empty batch, skips the save.
            bool anySave = false;
            foreach (var setting in settings)
            {
                _logger.Info($"Set setting {setting.Key}: {setting.Value}");
                // The lookup is public and case-sensitive. Unknown keys are logged as a warning
                // and skipped.
                var property = settingsType.GetProperty(setting.Key);
                if (property == null)
                {
                    _logger.Warn($"Set setting {setting.Key} failed. Property not found");
                    continue;
                }

                try
                {
                    var propertyType = property.PropertyType;
                    var valueType = setting.Value?.GetType();
                    if (setting.Value == null)
                    {
                        property.SetValue(Settings.Default, null);
                        anySave = true;
                        continue;
                    }

                    object convertedValue;

                    // Newtonsoft gives JSON numbers as long or double, so numeric pairs go through
                    // the matching Convert method. Convert rounds to even, so 2.5 becomes 2 for an
                    // int, and it throws on overflow, as with 300 into a byte, which is logged
                    // below.
                    if (IsNumericType(valueType) && IsNumericType(propertyType))
                    {
                        convertedValue = ConvertNumericType(setting.Value, propertyType);
                    }
                    else
                    {
                        // Other values go through ChangeType, so the string "true" works for a
                        // bool. A nested JSON object is not IConvertible, so it throws and that
                        // key is skipped.
                        convertedValue = Convert.ChangeType(setting.Value, propertyType);
                    }

                    property.SetValue(Settings.Default, convertedValue);
                    anySave = true;
                }
                catch (Exception ex)
                {
                    // A failure affects only this key; the loop carries on with the rest.
                    _logger.Warn($"Set setting {setting.Key} failed. {ex.Message}");
                }
            }

            if (anySave)
            {
                // Saved once after the whole batch rather than once per property.
                SettingsSaver.SafeSaveSettings();
            }
        }

        private bool IsNumericType(Type type)
        {
            // Matches exact types only, so nullable numbers and enums take the ChangeType path.
            return type == typeof(int) || type == typeof(long) || type == typeof(short) ||
                   type == typeof(byte) || type == typeof(uint) || type == typeof(ulong) ||
                   type == typeof(ushort) || type == typeof(sbyte) || type == typeof(decimal) ||
                   type == typeof(double) || type == typeof(float);
        }

        private object ConvertNumericType(object value, Type targetType)
        {
            if (targetType == typeof(int)) return Convert.ToInt32(value);
            if (targetType == typeof(long)) return Convert.ToInt64(value);
            if (targetType == typeof(short)) return Convert.ToInt16(value);
            if (targetType == typeof(byte)) return Convert.ToByte(value);
            if (targetType == typeof(uint)) return Convert.ToUInt32(value);
            if (targetType == typeof(ulong)) return Convert.ToUInt64(value);
            if (targetType == typeof(ushort)) return Convert.ToUInt16(value);
            if (targetType == typeof(sbyte)) return Convert.ToSByte(value);
            if (targetType == typeof(decimal)) return Convert.ToDecimal(value);
            if (targetType == typeof(double)) return Convert.ToDouble(value);
            if (targetType == typeof(float)) return Convert.ToSingle(value);

            return Convert.ChangeType(value, targetType);
        }

        private string GetSettings()
        {
            var result = new Dictionary<string, object>();

            // Names without a matching property are left out. Values are serialized with their
            // runtime types.
            foreach (var settingsName in syncSettingsNames)
            {
                var property = settingsType.GetProperty(settingsName);
                if (property != null)
                {
                    result[settingsName] = property.GetValue(Settings.Default);
                }
            }

            return JsonConvert.SerializeObject(result);
        }
        
        /// <summary>
        /// Target of both the push handler and the pull path. The empty string is the reply sent
        /// back to the caller.
        /// </summary>
        private string ApplySettingsFromMainTerminal(string data)
        {
            if (String.IsNullOrEmpty(data))
            {
                _logger.Error("Settings from main terminal is empty");
                return "";
            }
            _logger.Info("Got settings from main terminal: " + data);

            // The payload "null" deserializes to null, which makes ApplySettings throw.
            var settings = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            ApplySettings(settings);

            return "";
        }

        private string CheckSettingsNames(List<string> settingsNames)
        {
            if ((settingsNames == null) || (settingsNames.Count == 0))
                return null;

            // Except also removes duplicates, so each unknown name is listed once: {"x", "x",
            // "websocket_server"} yields "x".
            var invalidSettingsNames = settingsNames.Except(settingsPropertiesNames);

            return String.Join(", ", invalidSettingsNames);
        }

        public void GetAndApplySettingsFromMainTerminal()
        {
            _logger.InfoCallerOnly();

            // This list is used only for the log line below.
            var terminals = PluginContext.Operations.GetTerminalsGroups().Select(g => g.MainTerminal).Where(g => g != null).ToList();

            _logger.Info("Terminals: " + String.Join(";", terminals.ConvertAll(t => t.Name + t.Id.ToString())));

            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;
            _logger.Info("Get settings from terminal " + mainTerminal.Name);

            try
            {
                // Sends a null request, which the main terminal's GetSettings handler ignores.
                var settingsString = PluginContext.Operations.CallExternalOperation<string, string>(ModuleId, ServiceName, getSettingsOperationName, null, mainTerminal);
                _logger.Info("GetSettingsResponse: " + settingsString);
                ApplySettingsFromMainTerminal(settingsString);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so Init still finishes on a secondary
                // terminal when the main terminal can't be reached.
                _logger.Error("Error on get settings from main terminal", ex);
            }

        }
    }
}
