using System;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Brarovo.Front.Api.MiriZo.Logger;

namespace Brarovo.Front.Api.MiriZo.Http.BaseHttpClient
{
    /// <summary>
    /// Sends a RequestInfo: its query after "?", its headers, and its data as a JSON body written
    /// with the client's serializer settings.
    /// </summary>
    public abstract class BaseHttpClient : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(BaseHttpClient));
        private readonly HttpClient httpClient = new HttpClient();

        protected readonly string name;
        protected readonly JsonSerializerSettings settings;
        private readonly string baseUrl;
        private readonly bool log;

        /// <summary>
        /// When set, the url of a call is used as given instead of being joined to the base url.
        /// </summary>
        protected bool skipBaseUrl;

        protected BaseHttpClient(string name, string baseUrl, bool log, JsonSerializerSettings settings)
        {
            this.name = name;
            this.baseUrl = baseUrl;
            this.log = log;
            this.settings = settings;
        }

        /// <summary>
        /// Returns the response whatever its status; a failure to reach the server throws.
        /// </summary>
        protected HttpResponseMessage Send(HttpMethod method, string url, RequestInfo request)
        {
            var uri = skipBaseUrl ? url : UrlHelper.CombineUrl(baseUrl, url);
            if (!string.IsNullOrEmpty(request.Query))
                uri += "?" + request.Query;

            using var message = new HttpRequestMessage(method, uri);
            if (request.Headers != null)
            {
                foreach (var header in request.Headers)
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            var body = request.Data == null ? null : JsonConvert.SerializeObject(request.Data, settings);
            if (body != null)
                message.Content = new StringContent(body, Encoding.UTF8, "application/json");

            var logRequest = request.Log ?? log;
            if (logRequest)
                _logger.Info($"{name}: {method} {uri} {body}".TrimEnd(), nameof(Send));

            var response = httpClient.SendAsync(message).GetAwaiter().GetResult();

            if (logRequest)
                _logger.Info($"{name}: {method} {uri} answered {(int)response.StatusCode}", nameof(Send));
            return response;
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
