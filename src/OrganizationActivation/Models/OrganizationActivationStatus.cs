/*
 * Pairs a restaurant CRM id with its activation status, as listed in the server's status response.
 */
using Brarovo.Front.Api.MiriZo.OrganizationActivation.Enum;

namespace Brarovo.Front.Api.MiriZo.OrganizationActivation.Models
{
	public class OrganizationActivationStatus
	{
		public long CrmId { get; set; }
		public Enum.OrganizationActivationStatus Status { get; set; }
	}
}
