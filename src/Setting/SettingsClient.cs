/*
 * Payment-service client registered under the name "Settings" with compact JSON. It declares no
 * members of its own, so every request goes through PaymentServiceClient.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.Models;

namespace Brarovo.Front.Api.MiriZo.Setting
{
    public class SettingsClient : PaymentServiceClient
    {
        public SettingsClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider, "Settings", true, new JsonSerializerSettings
            {
                Formatting = Formatting.None
            })
        {
            
        }


    }
}
