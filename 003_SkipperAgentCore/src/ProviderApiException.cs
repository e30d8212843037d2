/*
 * Turns a failed model-provider response into a ProviderApiException carrying a normalized
 * ProviderErrorInfo. Create tries to parse the body as JSON, then takes type, code, status,
 * message, request id and retry delay from nested "error" fields, top-level fields or headers.
 * Classify then runs ordered status and keyword checks, and the first match wins, so the order
 * decides the category when several rules apply. The exception maps that category to a coarser
 * ProviderFailureKind.
 */
namespace Skipper.Agent.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Provider-neutral error details. Text fields stay null when neither the body nor the headers
    /// supply them.
    /// </summary>
    public sealed class ProviderErrorInfo
    {
        public string ProviderId { get; set; }

        public ProviderErrorCategory Category { get; set; }

        public string ProviderType { get; set; }

        public string ProviderCode { get; set; }

        public string ProviderStatus { get; set; }

        public string Message { get; set; }

        public string RequestId { get; set; }

        /// <summary>
        /// Taken from the retry-after header, or else from a Google RetryInfo entry under
        /// error.details.
        /// </summary>
        public TimeSpan? RetryAfter { get; set; }

        /// <summary>
        /// The HTTP status passed in by the caller, not a value read from the body.
        /// </summary>
        public int StatusCode { get; set; }
    }

    /// <summary>
    /// Built only through the per-provider factory methods, since the constructor is private.
    /// </summary>
    public sealed class ProviderApiException : Exception
    {
        /// <summary>
        /// Falls back to a generic message when the extracted message is null.
        /// </summary>
        private ProviderApiException(ProviderErrorInfo error, string contentType)
            : base(error?.Message ?? "The provider request failed.")
        {
            // A null error is replaced by an empty ProviderErrorInfo, so Error is never null.
            this.Error = error ?? new ProviderErrorInfo();
            this.ContentType = contentType;
            // Unauthorized and PermissionDenied both become Unauthorized; every other category
            // becomes RequestFailed.
            this.FailureKind = MapFailureKind(this.Error.Category);
        }

        public ProviderErrorInfo Error { get; }

        public ProviderFailureKind FailureKind { get; }

        public string ContentType { get; }

        public int StatusCode
        {
            get { return this.Error?.StatusCode ?? 0; }
        }

        /// <summary>
        /// The four factories differ only in the provider id they pass. That id affects
        /// classification only when it is "Gemini", which enables the QuotaFailure detail scan.
        /// </summary>
        public static ProviderApiException CreateOpenAi(
            int statusCode,
            string bodyOrMessage,
            string contentType = null,
            IDictionary<string, string> headers = null)
        {
            return Create("OpenAI", statusCode, bodyOrMessage, contentType, headers);
        }

        public static ProviderApiException CreateAnthropic(
            int statusCode,
            string bodyOrMessage,
            string contentType = null,
            IDictionary<string, string> headers = null)
        {
            return Create("Anthropic", statusCode, bodyOrMessage, contentType, headers);
        }

        public static ProviderApiException CreateGemini(
            int statusCode,
            string bodyOrMessage,
            string contentType = null,
            IDictionary<string, string> headers = null)
        {
            return Create("Gemini", statusCode, bodyOrMessage, contentType, headers);
        }

        public static ProviderApiException CreateQwen(
            int statusCode,
            string bodyOrMessage,
            string contentType = null,
            IDictionary<string, string> headers = null)
        {
            return Create("Qwen", statusCode, bodyOrMessage, contentType, headers);
        }

        private static ProviderApiException Create(
            string providerId,
            int statusCode,
            string bodyOrMessage,
            string contentType,
            IDictionary<string, string> headers)
        {
            // root is null for a blank body, for text that is neither JSON-typed nor starting with
            // a brace, and for text that fails to parse.
            JObject root = TryDeserializeBody(bodyOrMessage, contentType);
            // Each provider field tries the nested error object first and then the top-level key,
            // covering both {"error":{"type":...}} and flat payloads.
            ProviderErrorInfo error = new ProviderErrorInfo
            {
                ProviderId = providerId,
                StatusCode = statusCode,
                ProviderType = GetNestedString(root, "error", "type") ?? JsonApiPayloadReader.GetString(root, "type"),
                ProviderCode = GetNestedString(root, "error", "code") ?? JsonApiPayloadReader.GetString(root, "code"),
                ProviderStatus = GetNestedString(root, "error", "status") ?? JsonApiPayloadReader.GetString(root, "status"),
                Message = ExtractMessage(root, bodyOrMessage, contentType),
                RequestId = ExtractRequestId(root, headers),
                RetryAfter = ExtractRetryAfter(headers, root)
            };

            // Classification runs last because it reads the fields filled in above.
            error.Category = Classify(error, root);
            return new ProviderApiException(error, contentType);
        }

        private static ProviderFailureKind MapFailureKind(ProviderErrorCategory category)
        {
            switch (category)
            {
                case ProviderErrorCategory.Unauthorized:
                case ProviderErrorCategory.PermissionDenied:
                    return ProviderFailureKind.Unauthorized;

                default:
                    return ProviderFailureKind.RequestFailed;
            }
        }

        /// <summary>
        /// A body is parsed when the content type says JSON or the text starts with "{", so JSON
        /// sent with another content type still parses. Parse errors yield null instead of
        /// throwing.
        /// </summary>
        private static JObject TryDeserializeBody(string bodyOrMessage, string contentType)
        {
            if (string.IsNullOrWhiteSpace(bodyOrMessage))
            {
                return null;
            }

            string normalized = bodyOrMessage.TrimStart();
            if (!JsonApiPayloadReader.HasJsonContentType(contentType) &&
                !normalized.StartsWith("{", StringComparison.Ordinal))
            {
                return null;
            }

            try
            {
                return JsonApiPayloadReader.DeserializeRoot(bodyOrMessage);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the reader's error-message lookup, then a top-level "message", then the reader's
        /// fallback over the raw text and content type.
        /// </summary>
        private static string ExtractMessage(JObject root, string bodyOrMessage, string contentType)
        {
            string providerMessage = JsonApiPayloadReader.ExtractErrorMessage(root);
            if (!string.IsNullOrWhiteSpace(providerMessage))
            {
                return providerMessage.Trim();
            }

            providerMessage = JsonApiPayloadReader.GetString(root, "message");
            if (!string.IsNullOrWhiteSpace(providerMessage))
            {
                return providerMessage.Trim();
            }

            return JsonApiPayloadReader.ExtractErrorMessageOrFallback(bodyOrMessage, contentType);
        }

        /// <summary>
        /// An id in the body wins over headers. Headers are tried as request-id, x-request-id,
        /// openai-request-id and then anthropic-request-id, taking the first non-blank value.
        /// </summary>
        private static string ExtractRequestId(JObject root, IDictionary<string, string> headers)
        {
            string requestId = JsonApiPayloadReader.GetString(root, "request_id")
                               ?? JsonApiPayloadReader.GetString(root, "requestId");
            if (!string.IsNullOrWhiteSpace(requestId))
            {
                return requestId.Trim();
            }

            return GetHeader(headers, "request-id")
                   ?? GetHeader(headers, "x-request-id")
                   ?? GetHeader(headers, "openai-request-id")
                   ?? GetHeader(headers, "anthropic-request-id");
        }

        /// <summary>
        /// The header takes priority. Body details are searched only when the header is missing or
        /// cannot be parsed, and the first RetryInfo with a parsable retryDelay is used.
        /// </summary>
        private static TimeSpan? ExtractRetryAfter(IDictionary<string, string> headers, JObject root)
        {
            TimeSpan? delay = ParseRetryDelay(GetHeader(headers, "retry-after"));
            if (delay.HasValue)
            {
                return delay;
            }

            foreach (JToken detailNode in JsonApiPayloadReader.Enumerate(GetNestedValue(root, "error", "details")))
            {
                JObject detail = JsonApiPayloadReader.AsDictionary(detailNode);
                if (!IsGoogleType(detail, "RetryInfo"))
                {
                    continue;
                }

                delay = ParseRetryDelay(JsonApiPayloadReader.GetString(detail, "retryDelay"));
                if (delay.HasValue)
                {
                    return delay;
                }
            }

            return null;
        }

        /// <summary>
        /// Accepts whole seconds ("30") or a number with an "s" suffix ("1.5s", "30s"). Anything
        /// else gives null, such as an HTTP date or "2.5" without a suffix.
        /// </summary>
        private static TimeSpan? ParseRetryDelay(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string trimmed = value.Trim();
            int integerSeconds;
            // Whole seconds are tried first. "30s" fails here and is handled by the suffix branch
            // below.
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out integerSeconds))
            {
                return TimeSpan.FromSeconds(integerSeconds);
            }

            double fractionalSeconds;
            if (trimmed.EndsWith("s", StringComparison.OrdinalIgnoreCase) &&
                double.TryParse(
                    trimmed.Substring(0, trimmed.Length - 1),
                    NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowLeadingWhite | NumberStyles.AllowThousands | NumberStyles.AllowTrailingWhite | NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture,
                    out fractionalSeconds))
            {
                return TimeSpan.FromSeconds(fractionalSeconds);
            }

            return null;
        }

        /// <summary>
        /// Checks run in a fixed order and the first hit decides. For example, a 429 whose code is
        /// insufficient_quota becomes QuotaExceeded rather than RateLimited, and a 401 stays
        /// Unauthorized even when its message mentions quota.
        /// </summary>
        private static ProviderErrorCategory Classify(ProviderErrorInfo error, JObject root)
        {
            string providerId = (error?.ProviderId ?? string.Empty).Trim();
            string message = (error?.Message ?? string.Empty).Trim();
            string providerType = (error?.ProviderType ?? string.Empty).Trim();
            string providerCode = (error?.ProviderCode ?? string.Empty).Trim();
            string providerStatus = (error?.ProviderStatus ?? string.Empty).Trim();
            int statusCode = error?.StatusCode ?? 0;

            // Context overflow is checked first, so an oversized request is never reported as a
            // rate or authorization problem.
            if (IsContextBudgetExceeded(message, providerType, providerCode, providerStatus, statusCode))
            {
                return ProviderErrorCategory.ContextBudgetExceeded;
            }

            if (statusCode == 401)
            {
                return ProviderErrorCategory.Unauthorized;
            }

            // Quota runs before billing, so "exceeded your current quota ... plan and billing
            // details" becomes QuotaExceeded even though it mentions billing.
            if (IsQuotaExceeded(providerId, message, providerType, providerCode, providerStatus, root, statusCode))
            {
                return ProviderErrorCategory.QuotaExceeded;
            }

            if (IsBillingRequired(message, providerType, providerCode, providerStatus, statusCode))
            {
                return ProviderErrorCategory.BillingRequired;
            }

            // A Gemini RESOURCE_EXHAUSTED response that did not qualify as quota above lands here
            // as a plain rate limit.
            if (statusCode == 429 || EqualsAny(providerType, "rate_limit_error") || EqualsAny(providerStatus, "RESOURCE_EXHAUSTED"))
            {
                return ProviderErrorCategory.RateLimited;
            }

            // A 403 is PermissionDenied only when its type or message says so; otherwise it is
            // treated as Unauthorized. Both map to the same failure kind.
            if (statusCode == 403)
            {
                if (ContainsAny(providerType, "permission_error") ||
                    ContainsAny(message, "permission", "access denied", "not have the required permissions", "forbidden"))
                {
                    return ProviderErrorCategory.PermissionDenied;
                }

                return ProviderErrorCategory.Unauthorized;
            }

            if (statusCode == 404)
            {
                return ProviderErrorCategory.NotFound;
            }

            // The overload and timeout checks also use substring matches, so a message containing
            // "overloaded" or "timeout" matches whatever its status code, provided no earlier rule
            // did.
            if (IsProviderOverloaded(statusCode, message, providerType, providerCode, providerStatus))
            {
                return ProviderErrorCategory.ProviderOverloaded;
            }

            if (IsTimeout(statusCode, message, providerType, providerStatus))
            {
                return ProviderErrorCategory.Timeout;
            }

            if (statusCode == 400 || statusCode == 413)
            {
                return ProviderErrorCategory.InvalidRequest;
            }

            // Anything unmatched ends here, for example a 500 whose fields contain none of the
            // keywords.
            return ProviderErrorCategory.Unknown;
        }

        /// <summary>
        /// Matches a 402 status, a billing_error type, either of two provider codes, or billing
        /// words in the message. The word "payment" alone is enough.
        /// </summary>
        private static bool IsBillingRequired(string message, string providerType, string providerCode, string providerStatus, int statusCode)
        {
            return statusCode == 402 ||
                   ContainsAny(providerType, "billing_error") ||
                   ContainsAny(providerCode, "commoditynotpurchased", "prepaidbilloverdue") ||
                   ContainsAny(message, "billing", "payment", "workspace has not been subscribed", "commodity has not purchased yet", "bill overdue");
        }

        private static bool IsQuotaExceeded(
            string providerId,
            string message,
            string providerType,
            string providerCode,
            string providerStatus,
            JObject root,
            int statusCode)
        {
            // These generic quota signals apply to every provider.
            if (ContainsAny(providerCode, "insufficient_quota") ||
                ContainsAny(message, "insufficient quota", "quota exceeded", "exceeded your current quota", "free quota", "free tier", "free allocated quota exceeded", "plan and billing details"))
            {
                return true;
            }

            // The detail scan below applies only to Gemini responses whose status is
            // RESOURCE_EXHAUSTED.
            if (!string.Equals(providerId, "Gemini", StringComparison.OrdinalIgnoreCase) ||
                !EqualsAny(providerStatus, "RESOURCE_EXHAUSTED"))
            {
                return false;
            }

            // Looks for a QuotaFailure detail with a violation whose metric or id mentions the
            // free tier or a daily limit. For example, a quotaId containing "PerDay" makes the
            // error QuotaExceeded instead of RateLimited.
            foreach (JToken detailNode in JsonApiPayloadReader.Enumerate(GetNestedValue(root, "error", "details")))
            {
                JObject detail = JsonApiPayloadReader.AsDictionary(detailNode);
                if (!IsGoogleType(detail, "QuotaFailure"))
                {
                    continue;
                }

                foreach (JToken violationNode in JsonApiPayloadReader.Enumerate(JsonApiPayloadReader.GetValue(detail, "violations")))
                {
                    JObject violation = JsonApiPayloadReader.AsDictionary(violationNode);
                    string quotaMetric = JsonApiPayloadReader.GetString(violation, "quotaMetric");
                    string quotaId = JsonApiPayloadReader.GetString(violation, "quotaId");
                    // Matching ignores case and accepts substrings, so "day" alone covers "PerDay"
                    // and any metric that names a day.
                    if (ContainsAny(quotaMetric, "free_tier", "per_day", "day") ||
                        ContainsAny(quotaId, "FreeTier", "PerDay", "Day"))
                    {
                        return true;
                    }
                }
            }

            // Reached only for Gemini RESOURCE_EXHAUSTED responses that have no matching
            // violation.
            return statusCode == 429 && (ContainsAny(message, "billing details") || ContainsAny(providerCode, "insufficient_quota"));
        }

        private static bool IsContextBudgetExceeded(
            string message,
            string providerType,
            string providerCode,
            string providerStatus,
            int statusCode)
        {
            // A 413 counts as a context overflow regardless of the body.
            if (statusCode == 413)
            {
                return true;
            }

            return ContainsAny(
                       message,
                       "prompt is too long",
                       "maximum context length",
                       "context length exceeded",
                       "context window",
                       "input tokens per request",
                       "max input tokens",
                       "maximum input tokens",
                       "too many tokens",
                       "request is too large") ||
                   ContainsAny(providerCode, "context_length_exceeded") ||
                   ContainsAny(providerType, "request_too_large");
        }

        /// <summary>
        /// True for status 529 or 503, an overloaded type or code, an UNAVAILABLE status, or a
        /// message mentioning overload.
        /// </summary>
        private static bool IsProviderOverloaded(int statusCode, string message, string providerType, string providerCode, string providerStatus)
        {
            return statusCode == 529 ||
                   statusCode == 503 ||
                   ContainsAny(providerType, "overloaded_error") ||
                   ContainsAny(providerCode, "overloaded") ||
                   ContainsAny(providerStatus, "UNAVAILABLE") ||
                   ContainsAny(message, "temporarily overloaded", "overloaded");
        }

        /// <summary>
        /// True for status 504, a timeout type, a DEADLINE_EXCEEDED status, or a message mentioning
        /// a timeout.
        /// </summary>
        private static bool IsTimeout(int statusCode, string message, string providerType, string providerStatus)
        {
            return statusCode == 504 ||
                   ContainsAny(providerType, "timeout_error") ||
                   ContainsAny(providerStatus, "DEADLINE_EXCEEDED") ||
                   ContainsAny(message, "timed out", "timeout");
        }

        private static bool IsGoogleType(JObject dictionary, string suffix)
        {
            string typeValue = JsonApiPayloadReader.GetString(dictionary, "@type");
            return !string.IsNullOrWhiteSpace(typeValue) &&
                   typeValue.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans the headers in order, matching keys without regard to case, and returns the first
        /// match. A blank value counts as missing, so callers move on to their next fallback.
        /// </summary>
        private static string GetHeader(IDictionary<string, string> headers, string name)
        {
            if (headers == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            foreach (KeyValuePair<string, string> pair in headers)
            {
                if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return string.IsNullOrWhiteSpace(pair.Value) ? null : pair.Value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Reads root[parentKey][childKey] as a string, passing the parent through AsDictionary
        /// before the child lookup.
        /// </summary>
        private static string GetNestedString(JObject root, string parentKey, string childKey)
        {
            return JsonApiPayloadReader.GetString(
                JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(root, parentKey)),
                childKey);
        }

        private static JToken GetNestedValue(JObject root, string parentKey, string childKey)
        {
            return JsonApiPayloadReader.GetValue(
                JsonApiPayloadReader.AsDictionary(JsonApiPayloadReader.GetValue(root, parentKey)),
                childKey);
        }

        /// <summary>
        /// Matches the whole trimmed value against each candidate, ignoring case. Blank values
        /// never match.
        /// </summary>
        private static bool EqualsAny(string value, params string[] candidates)
        {
            if (string.IsNullOrWhiteSpace(value) || candidates == null)
            {
                return false;
            }

            for (int i = 0; i < candidates.Length; i++)
            {
                if (string.Equals(value.Trim(), candidates[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Matches substrings, ignoring case. Blank values and blank fragments never match.
        /// </summary>
        private static bool ContainsAny(string value, params string[] fragments)
        {
            if (string.IsNullOrWhiteSpace(value) || fragments == null)
            {
                return false;
            }

            for (int i = 0; i < fragments.Length; i++)
            {
                string fragment = fragments[i];
                if (!string.IsNullOrWhiteSpace(fragment) &&
                    value.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
