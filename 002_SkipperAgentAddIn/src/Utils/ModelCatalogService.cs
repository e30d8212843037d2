/*
 * Fetches the model ids a connection can use with one GET to the provider's list endpoint.
 * GetAvailableModelsAsync answers without a request when a deployment name is set or the provider
 * is the local CLI. Otherwise it builds the URI from the base address, the provider's list path,
 * an optional api-version query and an optional endpoint override from the environment, then adds
 * the provider's key header. A non-success status throws HttpRequestException with the extracted
 * error text. A success body goes to ReadModelIds, which picks the provider's array, drops blanks
 * and duplicates, and sorts the ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Utils
{
    /// <summary>
    /// Lists the model ids a provider offers to the given key, from the provider's models endpoint.
    /// A failed request throws; the caller falls back to the built-in list.
    /// </summary>
    internal static class ModelCatalogService
    {
        public static async Task<IReadOnlyList<string>> GetAvailableModelsAsync(
            HttpClient httpClient,
            ConnectionProvider provider,
            string apiKey,
            string baseUrl,
            string deploymentName,
            string apiVersion)
        {
            if (httpClient == null)
            {
                throw new ArgumentNullException(nameof(httpClient));
            }

            // A named deployment serves exactly one model.
            if (!string.IsNullOrWhiteSpace(deploymentName))
            {
                return new[] { deploymentName.Trim() };
            }

            // A missing key becomes empty, so the auth header is still sent, just with an empty
            // value.
            string key = (apiKey ?? string.Empty).Trim();
            string listPath;
            string defaultBase;
            // Any value not named here uses the default base and list path here, and the Bearer
            // header later.
            switch (provider)
            {
                case ConnectionProvider.Anthropic:
                    defaultBase = "https://api.anthropic.com/v1";
                    // Only this single page is requested; no paging token in the response is
                    // followed.
                    listPath = "/models?limit=1000";
                    break;
                case ConnectionProvider.Gemini:
                    defaultBase = "https://generativelanguage.googleapis.com/v1beta";
                    listPath = "/models?pageSize=1000";
                    break;
                case ConnectionProvider.Qwen:
                    defaultBase = "https://dashscope-intl.aliyuncs.com/compatible-mode/v1";
                    listPath = "/models";
                    break;
                case ConnectionProvider.OpenAiCodexLocal:
                    // The local CLI has no model listing.
                    return Array.Empty<string>();
                default:
                    defaultBase = "https://api.openai.com/v1";
                    listPath = "/models";
                    break;
            }

            // A base ending in "/v1/" loses its trailing slash before the list path is added,
            // giving ".../v1/models"; a blank base uses the provider default.
            string uri = (string.IsNullOrWhiteSpace(baseUrl) ? defaultBase : baseUrl.Trim()).TrimEnd('/') + listPath;
            if (!string.IsNullOrWhiteSpace(apiVersion))
            {
                // Joined with '&' when the list path already has a query, as the Gemini path does,
                // so that URI ends in "?pageSize=1000&api-version=...". The version value is
                // escaped.
                uri += (uri.IndexOf('?') >= 0 ? "&" : "?") + "api-version=" + Uri.EscapeDataString(apiVersion.Trim());
            }

            // The same setting that points the provider transports at another endpoint applies here.
            string endpoint = Environment.GetEnvironmentVariable("SKIPPER_AGENT_PROVIDER_ENDPOINT");
            if (!string.IsNullOrWhiteSpace(endpoint))
            {
                // Only the scheme, host and port are taken from the override; path and query stay
                // as built. A value that is not an absolute URI makes the Uri constructor throw
                // out of this method.
                var target = new Uri(endpoint);
                uri = new UriBuilder(uri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri.AbsoluteUri;
            }

            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                // The header choice mirrors the first switch. The local CLI case has already
                // returned and never reaches it.
                switch (provider)
                {
                    case ConnectionProvider.Anthropic:
                        request.Headers.TryAddWithoutValidation("x-api-key", key);
                        request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
                        break;
                    case ConnectionProvider.Gemini:
                        request.Headers.TryAddWithoutValidation("x-goog-api-key", key);
                        break;
                    default:
                        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + key);
                        break;
                }

                using (HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    // The body is read before the status check so that a failure message can
                    // include the provider's error text.
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(
                            "Model listing failed with HTTP " + (int)response.StatusCode + ": "
                            + JsonApiPayloadReader.ExtractErrorMessageOrFallback(body, response.Content.Headers.ContentType?.MediaType));
                    }

                    // JObject.Parse throws when a successful body is not a JSON object.
                    return ReadModelIds(provider, JObject.Parse(body));
                }
            }
        }

        /// <summary>
        /// A missing array gives an empty list. Ids are filtered for blanks, deduplicated ignoring
        /// case while keeping the first spelling, and sorted ignoring case.
        /// </summary>
        private static IReadOnlyList<string> ReadModelIds(ConnectionProvider provider, JObject root)
        {
            IEnumerable<string> ids;
            // Gemini entries without a supportedGenerationMethods array are kept; entries that
            // have one must list generateContent. "models/x" becomes "x".
            if (provider == ConnectionProvider.Gemini)
            {
                // Gemini names models "models/<id>" and lists embedding models too.
                ids = (root["models"] as JArray ?? new JArray())
                    .Where(model => (model["supportedGenerationMethods"] as JArray)?.Any(method => (string)method == "generateContent") ?? true)
                    .Select(model => ((string)model["name"] ?? string.Empty).Replace("models/", string.Empty));
            }
            else
            {
                // Other providers list their models as data[].id.
                ids = (root["data"] as JArray ?? new JArray()).Select(model => (string)model["id"]);
            }

            return ids
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
