// Stands in for the host's licence service: there is no licence here, so it always refuses.
namespace FrontHost
{
    internal class LicenseService
    {
        public bool IsLicensed(int moduleId) => false;
    }
}
