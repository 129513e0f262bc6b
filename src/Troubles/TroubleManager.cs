/*
 * Reports plugin troubles to the server without blocking the caller. AddTrouble stamps each
 * request with a new id and with the organization, crm and terminal identifiers read once at
 * construction, then sends it on a thread-pool task. Errors during sending are logged inside that
 * task instead of reaching the caller, so a lost report shows up only in the log.
 */
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.SessionReport;
using Brarovo.Front.Api.MiriZo.Troubles.Enums;
using Brarovo.Front.Api.MiriZo.Troubles.Models;
using System;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.MiriZo.Troubles
{
    public class TroubleManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(TroubleManager));
        private readonly TroubleClient client;

        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;

        public TroubleManager(IPaymentServiceAddressProvider serviceAddressProvider)
        {
            client = new TroubleClient(serviceAddressProvider);

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            // When no host restaurant is returned, organizationId and crmId stay null.
            organizationId = restaurant?.DepartmentId.ToString();
            crmId = restaurant?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
        }

        public void AddTrouble(PluginTroubleType trouble, string description = null)
        {
            AddPluginTroubleRequest troubleRequest;
            try
            {
                troubleRequest = new AddPluginTroubleRequest
                {
                    id = Guid.NewGuid(),
                    Trouble = trouble,
                    Description = description,
                    crmId = crmId,
                    organizationId = organizationId,
                    terminalId = terminalId
                };

                // The task is neither awaited nor kept, so AddTrouble returns before the send
                // finishes.
                Task.Run(() => SendTrouble(troubleRequest));
            }
            catch (Exception e)
            {
                // Catches only failures in building the request or starting the task; send errors
                // are caught in SendTrouble.
                _logger.Error("Error on create and send trouble to server", e);
            }
        }

        private void SendTrouble(AddPluginTroubleRequest trouble)
        {
            if (trouble == null)
                throw new ArgumentNullException(nameof(trouble));

            try
            {
                client.SendTrouble(trouble);
            }
            catch (Exception e)
            {
                // The log names the trouble type and description so the lost report can be
                // identified.
                _logger.Error($"Error on send trouble '{trouble.Trouble}' ({trouble.Description}) to server", e);
            }
        }

        public void Dispose()
        {
            client?.Dispose();
        }

    }
}
