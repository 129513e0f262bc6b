/*
 * Fetches pending commands for this terminal from the payment service and posts the result of each
 * command back. The query naming the organization, terminal and crm is built once in the
 * constructor from fields of the base client. Every GetCommands call reuses that query against the
 * server address that the provider gives.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.RemoteCommands.Models;
using Brarovo.Front.Api.MiriZo.Setting;
using System;
using System.Collections.Generic;

namespace Brarovo.Front.Api.MiriZo.RemoteCommands
{
    public class RemoteCommandClient : PaymentServiceClient
    {
        private const string relativeGetCommandPath = "api/command/plugin";
        private const string relativeCommandResultPath = "api/command/plugin/result/";

        private readonly string getCommandsQuery;

        public RemoteCommandClient(IPaymentServiceAddressProvider serviceAddressProvider) : base(serviceAddressProvider, "Command", true, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        })
        {
            getCommandsQuery = QueryBuilder.BuildQuery(new Dictionary<string, string>
            {
                { "organization_id", organizationId },
                { "terminal_id", terminalId },
                { "crm_id", crmId }
            });
        }

        public RemoteCommandsResponse GetCommands()
        {
            var urlGetCommand = UrlHelper.CombineUrl(serverAddress, relativeGetCommandPath);
            // A null response from Get is replaced with an empty RemoteCommandsResponse, so
            // callers get an object back even when the request yields nothing.
            return this.Get<RemoteCommandsResponse>(urlGetCommand, out _, getCommandsQuery) ?? new RemoteCommandsResponse();
        }
        public void SendCommandResult(Guid id, AddRemoteCommandResultRequest request)
        {
            // The command id becomes the last path segment after the trailing slash of
            // relativeCommandResultPath, for example api/command/plugin/result/{guid}.
            var urlCommandResult = UrlHelper.CombineUrl(serverAddress, relativeCommandResultPath + id.ToString());
            Post(urlCommandResult, request);
        }
    }
}
