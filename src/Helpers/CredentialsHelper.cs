using Brarovo.Front.Api.Data.Security;

namespace Brarovo.Front.Api.MiriZo.Helpers
{
    public static class CredentialsHelper
    {
        /// <summary>
        /// Credentials of the pin's owner, acting for the given user when there is one.
        /// </summary>
        public static ICredentials GetCredentials(IUser user = null)
        {
            return PluginContext.Operations.AuthenticateByPin(SettingsSecretWrapper.Pin, user);
        }
    }
}
