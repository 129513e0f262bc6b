/*
 * Saves the application settings under one static lock, so concurrent callers save one at a time.
 * A failed save is logged with its message only and is not rethrown, so callers are not told it
 * failed.
 */
using Brarovo.Front.Api.MiriZo.Logger;
using Brarovo.Front.Api.MiriZo.Properties;

namespace Brarovo.Front.Api.MiriZo.Helpers
{
    public static class SettingsSaver
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SettingsSaver));
        private static readonly object _saveLock = new object();

        public static void SafeSaveSettings()
        {
            lock (_saveLock)
            {
                try
                {
                    _logger.Info("Saving settings", nameof(SafeSaveSettings));
                    Settings.Default.Save();
                }
                catch (System.Exception e)
                {
                    _logger.Error($"Settings.Default.Save() failed: {e.Message}", null, nameof(SafeSaveSettings));
                }
            }
        }
    }
}
