/*
 * LogSenderProvider passes this request's id to the sender and converts its JSON data to a log
 * request class, whose defaults apply when data is null.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Brarovo.Front.Api.MiriZo.Models.ReqResp
{
    public class WebSocketRequest
    {
        public Guid id { get; set; }
        public string pluginName { get; set; }
        public string pluginMethod { get; set; }
        public string organizationId { get; set; }
        public string terminalId { get; set; }
        public string pluginModuleId { get; set; }
        public string crmId { get; set; }
        public int timeout { get; set; }
        public JObject data { get; set; }
    }
}
