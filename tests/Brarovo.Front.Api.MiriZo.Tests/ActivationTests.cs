/*
 * Checks how OrganizationActivationManager gets and keeps the organization's activation status on
 * the in-memory host. Each test sets up the host through the PluginServices callback, then builds
 * the manager with the MiriZo module id and the MiriZo namespace as its service name. The tests
 * act as the front would: they press the plug-in menu button, call the external operations the
 * manager registers, or start it with a restaurant it has to refuse.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Brarovo.Front.Api.InMemory;
using Brarovo.Front.Api.MiriZo.OrganizationActivation;
using Brarovo.Front.Api.MiriZo.OrganizationActivation.Enum;
using Brarovo.Front.Api.MiriZo.Properties;
using Xunit;

namespace Brarovo.Front.Api.MiriZo.Tests
{
    public class ActivationTests
    {
        private const string Button = "Сбер.Чаевые: статус активации";
        private static readonly string ServiceName = typeof(MiriZo).Namespace;

        private static OrganizationActivationManager NewManager(PluginServices plugin) =>
            new OrganizationActivationManager(plugin.SettingsManager, MiriZo.moduleId, ServiceName);

        [Theory]
        [InlineData(200, "[]", "Статус активации обновлён: Не активирована")]
        [InlineData(403, "", "Не удалось получить статус с сервера. Текущий статус активации: Не активирована")]
        public void MenuButtonAsksTheServiceAndShowsTheRefusal(int status, string body, string popup)
        {
            // The listener plays the server for one request. It keeps the path and Authorization
            // header, then answers with the case's status and body. Both values are stored before
            // the response is closed, so they are set before the manager can read the answer.
            var port = PluginServices.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            string path = null, authorization = null;
            listener.BeginGetContext(ar =>
            {
                var context = listener.EndGetContext(ar);
                (path, authorization) = (context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"]);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }, null);
            // The websocket_server setting is pointed at the listener's port, and the request
            // arriving there shows the manager takes its server address from that setting.
            using var plugin = new PluginServices(host => Settings.Default.websocket_server = $"ws://127.0.0.1:{port}");
            using var manager = NewManager(plugin);

            plugin.Host.PressPluginsMenuButton(Button);

            Assert.Equal("/api/organization/plugin/activation", path);
            Assert.StartsWith("Bearer ", authorization);
            // A 200 with an empty list and a 403 both leave the status at DEACTIVATE. Only the
            // popup text tells the two cases apart.
            Assert.Equal(OrganizationActivationStatus.DEACTIVATE, manager.Status);
            Assert.Equal(new[] { "Сбер.Чаевые: " + popup }, plugin.Host.Popups);
        }

        [Fact]
        public void SecondaryTerminalTakesTheMainTerminalsStatusAndRefusesUnknownText()
        {
            // The main terminal's GetActivationStatus handler sets this event, so the wait proves
            // the secondary terminal asked on its own when it started.
            var asked = new ManualResetEventSlim();
            using var plugin = new PluginServices(host =>
            {
                host.HostTerminalSettings.IsMainTerminal = false;
                host.TerminalsGroup.MainTerminal = host.AddTerminal("Main terminal");
                host.RegisterExternalOperation(host.TerminalsGroup.MainTerminal, ServiceName, "GetActivationStatus", _ => { asked.Set(); return "DEACTIVATE"; });
            });
            using var manager = NewManager(plugin);
            string Send(string status) => PluginContext.Operations.CallExternalOperation<string, string>(MiriZo.moduleId, ServiceName, "SetActivationStatus", status, plugin.Host.HostTerminal);

            Assert.True(asked.Wait(5000));
            Assert.Null(Send("DEACTIVATE"));
            // A text that names no status gives ArgumentException and an empty one
            // ArgumentNullException. The stub runs the handler directly, so these exceptions reach
            // the test, and neither changes the kept status.
            Assert.Throws<ArgumentException>(() => Send("PAUSED"));
            Assert.Throws<ArgumentNullException>(() => Send(""));
            Assert.Equal(OrganizationActivationStatus.DEACTIVATE, manager.Status);
        }

        [Fact]
        public void RestaurantWithoutCrmIdIsDeactivatedAndNothingIsRegistered()
        {
            // Without a CrmId the manager is deactivated at once and registers neither
            // GetActivationStatus nor the menu button.
            using var plugin = new PluginServices(host => host.Restaurant.CrmId = null);
            using var manager = NewManager(plugin);

            Assert.Equal(OrganizationActivationStatus.DEACTIVATE, manager.Status);
            Assert.Throws<InvalidOperationException>(() => PluginContext.Operations.CallExternalOperation<string, string>(
                MiriZo.moduleId, ServiceName, "GetActivationStatus", null, plugin.Host.HostTerminal));
            Assert.Throws<KeyNotFoundException>(() => plugin.Host.PressPluginsMenuButton(Button));
        }
    }
}
