/*
 * Tests for the settings commands, the QR block added after cheques, and recovery from an
 * unreadable settings file. Each test builds PluginServices and either runs a command or calls
 * QRGenerator directly. Settings checks reload Settings.Default from disk first, so only saved
 * values pass. WithOrder sets up one order for a user named Anna_123 at table 5 in a section named
 * Hall, for the QR and printer tests.
 */
using System.IO;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.MiriZo.Cheque;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.OrganizationActivation;
using Brarovo.Front.Api.MiriZo.Properties;
using Brarovo.Front.Api.MiriZo.Setting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brarovo.Front.Api.MiriZo.Tests
{
    public class SettingsAndChequeTests
    {
        /// <summary>
        /// The order is passed out through a local, because C# does not let a lambda assign an out
        /// parameter.
        /// </summary>
        private static PluginServices WithOrder(out Order order)
        {
            Order added = null;
            var plugin = new PluginServices(host => added = host.AddOrder(host.AddUser("Anna_123"), host.AddSection("Hall").AddTable(5)));
            order = added;
            return plugin;
        }

        [Fact]
        public void ApplySettingsSavesTheSurfaceCodeAndInstitutionId()
        {
            using var plugin = new PluginServices();

            var result = plugin.Run("applySettings", new { qrSurfaceCode = 2, drasarenRestInstitutionId = "77" });

            Assert.True((bool)result["success"]);
            // Reload reads the saved file, so a value changed only in memory would fail here.
            Settings.Default.Reload();
            Assert.Equal((2, "77"), (Settings.Default.qrSurfaceCode, Settings.Default.drasarenRestInstitutionId));
        }

        [Theory]
        [InlineData("{qrSurfaceCode:4,drasarenRestInstitutionId:'77'}", "INVALID_PAYLOAD_FORMAT")]
        [InlineData("{drasarenRestInstitutionId:'77'}", "ERR_SETTINGS_APPLY_FAILED")]
        [InlineData("{qrSurfaceCode:'two'}", "ERR_SETTINGS_APPLY_FAILED")]
        public void ApplySettingsRefusesABadSurfaceCodeAndSavesNothing(string data, string errorCode)
        {
            using var plugin = new PluginServices();

            var result = plugin.Run("applySettings", JObject.Parse(data));

            Assert.Equal((false, errorCode), ((bool)result["success"], (string)result["errorCode"]));
            Settings.Default.Reload();
            // Both settings must still hold their defaults, so a refused apply writes nothing.
            Assert.Equal((-1, ""), (Settings.Default.qrSurfaceCode, Settings.Default.drasarenRestInstitutionId));
        }

        [Fact]
        public void UpdateQrDisplaySettingsSavesTheHeaderAndServiceName()
        {
            using var plugin = new PluginServices();

            var result = plugin.Run("updateQrDisplaySettings", new { qrHeaderText = "Спасибо!", serviceName = "Чаевые" });

            Assert.True((bool)result["success"]);
            Settings.Default.Reload();
            Assert.Equal(("Спасибо!", "Чаевые"), (Settings.Default.qrHeaderText, Settings.Default.serviceName));
        }

        [Fact]
        public void PrintersAddNothingWhileTheOrganizationIsNotActivated()
        {
            using var plugin = WithOrder(out var order);
            // Set in memory only. It is enough for GetQR to build a block.
            Settings.Default.qrSurfaceCode = 3;
            // As MiriZo.InitServices builds them.
            using var activation = new OrganizationActivationManager(plugin.SettingsManager, MiriZo.moduleId, typeof(MiriZo).Namespace);
            using var bill = new BillChequePrinter(activation);
            bill.Init();
            using var cash = new CashChequePrinter(activation);
            cash.Init();

            // The QR block itself is available, so the empty print results come from the
            // organization not being activated.
            Assert.NotNull(QRGenerator.GetQR(order.Id));
            Assert.Empty(plugin.Host.PrintBillCheque(order.Id));
            Assert.Empty(plugin.Host.PrintCashCheque(order.Id));
        }

        [Fact]
        public void QrBlockHoldsTheHeaderTheFilledTemplateAndTheServiceName()
        {
            using var plugin = WithOrder(out var order);
            var s = Settings.Default;
            // Every placeholder is filled. The institution id becomes 77 and the table number 5,
            // and the waiter code comes out as 123 for the user named Anna_123.
            s.qrEndpointTemplate = "http://127.0.0.1/tips/{drasarenRestInstitutionId}?table={tableNumber}&id={tableId}&order={cashboxOrderId}&waiter={tipsQrCode}";
            (s.drasarenRestInstitutionId, s.qrHeaderText, s.serviceName, s.qrSizeMm, s.qrTextSize) = ("77", "Спасибо!", "Чаевые", 40, "f2");

            var qr = QRGenerator.GetQR(order.Id).AfterCheque.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);

            // The & separators appear as &amp; because the URL is XML text inside the qrcode
            // element.
            var url = $"http://127.0.0.1/tips/77?table=5&amp;id={order.TableList[0].Id}&amp;order={order.Id}&amp;waiter=123";
            // The header and service name are each wrapped in the configured text size tag, f2,
            // and the code uses size 40.
            Assert.Equal($"<doc><f2><center>Спасибо!</center></f2><qrcode size=\"40\">{url}</qrcode><f2><center>Чаевые</center></f2></doc>", qr);
        }

        [Fact]
        public void QrBlockPutsTheInstitutionIdInPlaceOfTheLastSegmentAndNeedsATemplate()
        {
            using var plugin = WithOrder(out var order);
            (Settings.Default.qrEndpointTemplate, Settings.Default.drasarenRestInstitutionId) = ("http://127.0.0.1/tips/abc?table={tableNumber}", "77");

            var qr = QRGenerator.GetQR(order.Id).AfterCheque.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            // A template of only a space counts as missing, so GetQR then returns null.
            Settings.Default.qrEndpointTemplate = " ";

            // With nothing else configured, the block uses size 30, the f1 tag, no header and the
            // default service name.
            Assert.Equal("<doc><qrcode size=\"30\">http://127.0.0.1/tips/77?table=5</qrcode><f1><center>Оставить чаевые</center></f1></doc>", qr);
            Assert.Null(QRGenerator.GetQR(order.Id));
        }

        [Fact]
        public void UnreadableSettingsFileIsMovedAsideAndTheDefaultsApply()
        {
            using var plugin = new PluginServices();
            Settings.Default.qrSurfaceCode = 2;
            // Saving creates the only file in the configs directory, which the next line picks up.
            SettingsSaver.SafeSaveSettings();
            var file = Directory.GetFiles(plugin.Host.GetConfigsDirectoryPath())[0];
            // Truncated XML that cannot be parsed.
            File.WriteAllText(file, "<settings><setting");
            Settings.Default.Reload();

            SettingsManager.CheckSettingsFile();

            Assert.Equal(new[] { file + ".bac" }, Directory.GetFiles(plugin.Host.GetConfigsDirectoryPath()));
            Assert.Equal((-1, "ws://127.0.0.1:5005"), (Settings.Default.qrSurfaceCode, Settings.Default.websocket_server));

            // Spoilt a second time while the first backup is still there.
            File.WriteAllText(file, "<settings><setting");
            Settings.Default.Reload();
            SettingsManager.CheckSettingsFile();
            // Even with a .bac file already present, the broken file is still removed.
            Assert.False(File.Exists(file));
        }
    }
}
