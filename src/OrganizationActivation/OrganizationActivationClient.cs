/*
 * Fetches organization activation statuses from a payment service over HTTP as a list. The
 * constructor sets JSON options that drop null values and use compact output; GetStatus joins the
 * inherited server address with a fixed relative path.
 */
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.OrganizationActivation.Models;
using Brarovo.Front.Api.MiriZo.Setting;

namespace Brarovo.Front.Api.MiriZo.OrganizationActivation
{
    public class OrganizationActivationClient : PaymentServiceClient
    {
        private readonly string relativePath = "api/organization/plugin/activation";

        public OrganizationActivationClient(IPaymentServiceAddressProvider serverAddressProvider)
            : base(serverAddressProvider, "OrganizationActivation", true,
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None })
        {
        }

        /// <summary>
        /// The HTTP status is returned through statusCode, separately from the list.
        /// </summary>
        public List<OrganizationActivationStatus> GetStatus(out HttpStatusCode statusCode) 
            => this.Get<List<OrganizationActivationStatus>>(UrlHelper.CombineUrl(serverAddress, relativePath),
                out statusCode);
    }
}
