using System;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Http.Signature;

namespace Brarovo.Front.Api.MiriZo.Http
{
    public static class PaymentServiceTokenGenerator
    {
        /// <summary>
        /// "payload.signature": the payload is base64 of JSON holding the three ids and the UTC
        /// time the token was made, and the signature is the plug-in's signature of that payload.
        /// </summary>
        public static string GenerateToken(string organizationId, string terminalId, string crmId)
        {
            var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
            {
                organizationId,
                terminalId,
                crmId,
                createdAt = DateTime.UtcNow
            })));
            return payload + "." + SignatureHelper.GenerateSignature(payload);
        }
    }
}
