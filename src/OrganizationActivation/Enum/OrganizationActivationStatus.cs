/*
 * Organization activation state. DEACTIVATE is 0 and therefore the default, so an unset status
 * counts as not activated.
 */
namespace Brarovo.Front.Api.MiriZo.OrganizationActivation.Enum
{
    public enum OrganizationActivationStatus
    {
        DEACTIVATE,
        ACTIVATE
    }
}
