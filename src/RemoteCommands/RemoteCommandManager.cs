/*
 * Polls the server for remote commands on a PeriodicWorker, runs them one after another and
 * reports each outcome. The constructor reads the restaurant's department and CRM ids and the
 * terminal group id once, and SendResult attaches them to every report. Each command is executed
 * and answered before the next one starts. A failure to send one result is logged and does not
 * stop the rest.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.MiriZo.Helpers;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.RemoteCommands.Enums;
using Brarovo.Front.Api.MiriZo.RemoteCommands.Models;
using Brarovo.Front.Api.MiriZo.Setting;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands
{
    /// <summary>
    /// Asks the server for commands once a minute, starting at once, runs each and sends back its
    /// result: Delayed when the command cannot run now, Failed for an unknown type or an error.
    /// </summary>
    public class RemoteCommandManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(RemoteCommandManager));
        private const int checkInterval = TimeConvertConsts.MIN_TO_MS;

        private readonly RemoteCommandClient client;
        private readonly PeriodicWorker worker;

        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;

        public RemoteCommandManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new RemoteCommandClient(serviceAddressProvider);

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            // Without a host restaurant, both ids stay null in every report.
            organizationId = restaurant?.DepartmentId.ToString();
            crmId = restaurant?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            // The worker is created last because it may call ExecuteCommands at once, and that
            // method uses the client and the ids set above.
            worker = new PeriodicWorker(ExecuteCommands, checkInterval);
        }

        private void ExecuteCommands()
        {
            // A null command list is treated as empty. GetCommands is outside any try here, so its
            // exceptions leave ExecuteCommands.
            foreach (var response in client.GetCommands().Commands ?? new List<RemoteCommandResponse>())
            {
                SendResult(response.CommandId, Execute(response));
            }
        }

        private static RemoteCommandExecuteResult Execute(RemoteCommandResponse response)
        {
            try
            {
                // The command is disposed when Execute returns on any path, including after
                // ExecuteAndSetResult.
                using var command = RemoteCommandCreator.CreateCommand(response);
                if (command == null)
                    return new RemoteCommandExecuteResult { Result = RemoteCommandResult.Failed, Description = $"Unknown command type '{response.Type}'" };

                if (!command.CanBeExecute(out var description))
                    return new RemoteCommandExecuteResult { Result = RemoteCommandResult.Delayed, Description = description };

                _logger.Info($"Execute command {response.CommandId} '{response.Type}'", nameof(Execute));
                return command.ExecuteAndSetResult();
            }
            catch (Exception e)
            {
                _logger.Error($"Error on execute command {response.CommandId} '{response.Type}'", e, nameof(Execute));
                return new RemoteCommandExecuteResult { Result = RemoteCommandResult.Failed, Description = e.Message };
            }
        }

        private void SendResult(Guid commandId, RemoteCommandExecuteResult result)
        {
            try
            {
                client.SendCommandResult(commandId, new AddRemoteCommandResultRequest
                {
                    id = commandId,
                    organizationId = organizationId,
                    terminalId = terminalId,
                    crmId = crmId,
                    Result = result.Result,
                    Description = result.Description
                });
            }
            catch (Exception e)
            {
                _logger.Error($"Error on send result of command {commandId}", e, nameof(SendResult));
            }
        }

        public void Dispose()
        {
            // Disposal runs in reverse order of construction: the worker, which calls the client,
            // goes first.
            worker.Dispose();
            client.Dispose();
        }
    }
}
