/*
 * HTTP client for cloud settings, built on BaseHttpClient with a fixed default address.
 * GetCloudSettings returns null, which SettingsManager treats as having no cloud value, so it
 * falls back to the stored websocket address.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Brarovo.Front.Api.MiriZo.Http.BaseHttpClient;
using Brarovo.Front.Api.MiriZo.Http;
using Brarovo.Front.Api.MiriZo.Models;

namespace Brarovo.Front.Api.MiriZo.Setting
{
    public class CloudSettingsClient : BaseHttpClient
    {
        const string DEFAULT_CLOUD_SETTINGS_URL = "https://service.tipsservice.example";

        private readonly string relativePath = "api/settings/getSettings";

        public CloudSettingsClient() : base("CloudSettings", DEFAULT_CLOUD_SETTINGS_URL, true, new JsonSerializerSettings { Formatting = Formatting.None })
        {
            skipBaseUrl = true;
        }

        public CloudSettings GetCloudSettings()
        {
            return null;
        }
    }

}
