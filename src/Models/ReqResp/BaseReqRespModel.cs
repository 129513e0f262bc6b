using System;

namespace Brarovo.Front.Api.MiriZo.Models.ReqResp
{
    /// <summary>
    /// Request id and the ids of the organization, terminal group and CRM that a request to the
    /// payment service carries.
    /// </summary>
    public class BaseReqRespModel
    {
        public Guid id { get; set; }
        public string organizationId { get; set; }
        public string terminalId { get; set; }
        public string crmId { get; set; }
    }
}
