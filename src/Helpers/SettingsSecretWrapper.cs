/*
 * Exposes the pin setting, falling back to the built-in default when the stored value is null,
 * empty or whitespace only.
 */
namespace Brarovo.Front.Api.MiriZo.Helpers
{
    public static class SettingsSecretWrapper
    {
        internal const string DefaultPin = "12344321";
        public static string Pin => WithDefault(Properties.Settings.Default.pin, DefaultPin);

        private static string WithDefault(string value, string defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }
            return value;
        }
    }
}
