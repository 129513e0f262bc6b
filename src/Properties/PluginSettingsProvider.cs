using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Brarovo.Front.Api.MiriZo.Properties
{
    /// <summary>
    /// Keeps the plug-in's settings as name and serialized value in one XML file of the host's
    /// configs directory. A file that cannot be read makes reading a setting throw, which
    /// SettingsManager.CheckSettingsFile answers by moving the file aside.
    /// </summary>
    public class PluginSettingsProvider : SettingsProvider
    {
        private const string FileName = "MiriZo.settings.xml";

        private static string FilePath => Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), FileName);

        public override string ApplicationName { get; set; } = nameof(MiriZo);

        public override void Initialize(string name, NameValueCollection config)
        {
            base.Initialize(name ?? nameof(PluginSettingsProvider), config);
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection collection)
        {
            var stored = Read();
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                // A setting missing from the file keeps its default value.
                var value = new SettingsPropertyValue(property);
                if (stored.TryGetValue(property.Name, out var serialized))
                {
                    value.SerializedValue = serialized;
                    value.IsDirty = false;
                }
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            // Only changed values are written; the others stay as the file has them.
            var stored = Read();
            foreach (SettingsPropertyValue value in collection)
            {
                if (value.IsDirty)
                    stored[value.Name] = value.SerializedValue as string;
            }
            new XElement("settings", stored.Where(x => x.Value != null)
                    .Select(x => new XElement("setting", new XAttribute("name", x.Key), x.Value)))
                .Save(FilePath);
        }

        private static Dictionary<string, string> Read()
        {
            if (!File.Exists(FilePath))
                return new Dictionary<string, string>();
            return XDocument.Load(FilePath).Root.Elements("setting")
                .ToDictionary(x => (string)x.Attribute("name"), x => x.Value);
        }
    }
}
