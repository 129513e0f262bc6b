using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Http.BaseHttpClient;
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Setting;

namespace Brarovo.Front.Api.MiriZo.Http
{
    /// <summary>
    /// Client of the payment service. Every call carries a fresh bearer token made from the
    /// organization, terminal group and CRM ids read from the host at construction.
    /// </summary>
    public class PaymentServiceClient : BaseHttpClient.BaseHttpClient
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(PaymentServiceClient));
        private readonly IPaymentServiceAddressProvider serviceAddressProvider;

        protected readonly string organizationId;
        protected readonly string terminalId;
        protected readonly string crmId;

        /// <summary>
        /// Read on every call, since the provider's address can change while the plug-in runs.
        /// </summary>
        protected string serverAddress => serviceAddressProvider.Server;

        public PaymentServiceClient(IPaymentServiceAddressProvider serviceAddressProvider, string name, bool log, JsonSerializerSettings settings)
            : base(name, null, log, settings)
        {
            this.serviceAddressProvider = serviceAddressProvider;
            // Callers pass full urls built from serverAddress.
            skipBaseUrl = true;

            var restaurant = PluginContext.Operations.GetHostRestaurant();
            organizationId = restaurant?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            crmId = restaurant?.CrmId.ToString();
        }

        /// <summary>
        /// Answers default(T) when the server cannot be reached (statusCode 0), answers an error
        /// status, or sends a body that does not read as T.
        /// </summary>
        public T Get<T>(string url, out HttpStatusCode statusCode, string query = null)
        {
            statusCode = 0;
            try
            {
                using var response = Send(HttpMethod.Get, url, new RequestInfo(query, AuthorizationHeaders(), null, null));
                statusCode = response.StatusCode;
                if (!response.IsSuccessStatusCode)
                    return default;
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult(), settings);
            }
            catch (Exception e)
            {
                _logger.Error($"{name}: GET {url} failed", e, nameof(Get));
                return default;
            }
        }

        /// <summary>
        /// Throws when the server cannot be reached or answers an error status.
        /// </summary>
        public void Post(string url, object data)
        {
            using var response = Send(HttpMethod.Post, url, new RequestInfo(data, AuthorizationHeaders()));
            response.EnsureSuccessStatusCode();
        }

        private Dictionary<string, string> AuthorizationHeaders()
        {
            return new Dictionary<string, string>
            {
                { "Authorization", "Bearer " + PaymentServiceTokenGenerator.GenerateToken(organizationId, terminalId, crmId) }
            };
        }
    }
}
