/*
 * Reply record carrying the request's identifying fields, a success flag, a description and
 * optional result data.
 */
using System;

namespace Brarovo.Front.Api.MiriZo.Models.ReqResp
{
    public class WebSocketResponse
    {
        public Guid? id { get; set; }
        public bool success { get; set; }
        /// <summary>
        /// Starts as a fixed text, which stays even when success is left false.
        /// </summary>
        public string description { get; set; } = "Успешно";
        public string pluginName { get; set; }
        public string pluginMethod { get; set; }
        public string organizationId { get; set; }
        public string terminalId { get; set; }
        public string pluginModuleId { get; set; }
        public string crmId { get; set; }
        public object data { get; set; }
    }
}
