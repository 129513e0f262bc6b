/*
 * Posts problem reports to the payment service's trouble endpoint through the shared client base.
 * Requests are logged, null fields are left out of the JSON, and the JSON is not indented.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.Setting;
using Brarovo.Front.Api.MiriZo.Troubles.Models;

namespace Brarovo.Front.Api.MiriZo.Troubles
{
    public class TroubleClient : PaymentServiceClient
    {
        private const string relativePath = "api/trouble/plugin";

        public TroubleClient(IPaymentServiceAddressProvider serviceAddressProvider) : base(serviceAddressProvider, "Trouble", true, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        })
        {
        }

        public void SendTrouble(AddPluginTroubleRequest request)
        {
            // Errors from Post are not caught here, so they reach the caller.
            Post(UrlHelper.CombineUrl(serverAddress, relativePath), request);
        }
    }
}
