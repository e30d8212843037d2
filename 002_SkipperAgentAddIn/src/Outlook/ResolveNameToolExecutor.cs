/*
 * Runs the resolve_name agent tool: it validates the call and its query, then inside
 * API.InvokeOnUiThread resolves the text through Outlook's own recipient resolution. Only when
 * that finds nothing does it fall back to the Redemption address book. The first strategy yields
 * at most one candidate; the second can yield several, de-duplicated by entry ID or SMTP address
 * and capped at MaximumReturnedMatches. ExecuteAsync wraps the outcome in an AgentToolResult with
 * JSON output, and reports bad requests and lookup exceptions as failed results rather than
 * throwing. COM objects fetched along the way are released in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;
using Skipper.Agent.AddIn.Utils;
using Newtonsoft.Json.Linq;
using Redemption;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal sealed class ResolveNameToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Caps accepted Redemption candidates; duplicates skipped by AddUniqueMatch do not count
        /// toward it.
        /// </summary>
        private const int MaximumReturnedMatches = 10;

        /// <summary>
        /// Work completes synchronously, with each path returning Task.FromResult; cancellation is
        /// checked once, before any Outlook work starts.
        /// </summary>
        public Task<AgentToolResult> ExecuteAsync(
            AgentToolCall toolCall,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // Tool names are compared ordinally and case-insensitively, so RESOLVE_NAME is
            // accepted too.
            if (!string.Equals(toolCall.Tool, "resolve_name", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(CreateFailure(
                    toolCall,
                    "Unsupported tool request.",
                    "This executor only supports resolve_name."));
            }

            if (!TryParseRequest(toolCall.Arguments, out var query, out var validationMessage))
            {
                return Task.FromResult(CreateFailure(toolCall, "Name resolution request was invalid.", validationMessage));
            }

            try
            {
                // Any exception from the lookup, including the unavailable-Outlook error raised in
                // ExecuteCore, lands in the catch below and becomes a failed result carrying the
                // exception message.
                var result = API.InvokeOnUiThread(() => ExecuteCore(query), "ResolveOutlookName");
                // Success mirrors the lookup, so an unmatched query comes back with Success false
                // but the usual JSON shape, strategy none and matchCount 0.
                return Task.FromResult(new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = result.Success,
                    ResultSummary = result.ResultSummary,
                    OutputText = JsonSerialization.Serialize(new
                    {
                        query = result.Query,
                        strategy = result.Strategy,
                        matchCount = result.Matches.Count,
                        matches = result.Matches
                    })
                });
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "Outlook name resolution failed for query '{0}'.", query);
                return Task.FromResult(CreateFailure(toolCall, "Name resolution failed: " + ex.Message, ex.Message));
            }
        }

        /// <summary>
        /// Tries the strategies in order and returns on the first non-empty list; the strategy
        /// string in the result records which one answered.
        /// </summary>
        private static ResolveNameExecutionResult ExecuteCore(string query)
        {
            var application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            // An exception from CreateRecipient or Resolve is not caught in that method, so it
            // aborts the lookup and the Redemption fallback is not tried.
            var outlookRecipientMatches = TryResolveWithOutlookRecipient(application, query);
            if (outlookRecipientMatches.Count > 0)
            {
                return CreateSuccess(query, "outlook_recipient", outlookRecipientMatches);
            }

            var redemptionMatches = TryResolveWithRedemption(query);
            if (redemptionMatches.Count > 0)
            {
                return CreateSuccess(query, "redemption_address_book", redemptionMatches);
            }

            return new ResolveNameExecutionResult
            {
                Success = false,
                Query = query,
                Strategy = "none",
                ResultSummary = "No Outlook recipient matched \"" + query + "\"."
            };
        }

        private static ResolveNameExecutionResult CreateSuccess(
            string query,
            string strategy,
            List<ResolvedRecipientCandidate> matches)
        {
            var result = new ResolveNameExecutionResult
            {
                Success = true,
                Query = query,
                Strategy = strategy
            };
            result.Matches.AddRange(matches);
            // For three matches and query smith the summary reads Found 3 Outlook matches for
            // "smith".; a single match is described by its Label instead.
            result.ResultSummary = matches.Count == 1
                ? "Resolved \"" + query + "\" to " + matches[0].Label + "."
                : "Found " + matches.Count + " Outlook matches for \"" + query + "\".";
            return result;
        }

        private static List<ResolvedRecipientCandidate> TryResolveWithOutlookRecipient(
            Outlook.Application application,
            string query)
        {
            var matches = new List<ResolvedRecipientCandidate>();
            Outlook.Recipient recipient = null;
            Outlook.AddressEntry addressEntry = null;

            try
            {
                recipient = application?.Session?.CreateRecipient(query);
                // Resolve returning false yields an empty list, which sends ExecuteCore on to the
                // Redemption address book.
                if (recipient == null || !recipient.Resolve())
                {
                    return matches;
                }

                addressEntry = recipient.AddressEntry;
                // The address prefers the Exchange user's primary SMTP address, then the address
                // entry's Address, then the recipient's Address.
                var smtpAddress = GetSmtpAddress(addressEntry, SafeGet(() => recipient.Address));
                // The display name prefers the address entry name, then the recipient name, then
                // the query itself, trimmed by CoalesceNonBlank.
                var displayName = CoalesceNonBlank(
                    SafeGet(() => addressEntry.Name),
                    SafeGet(() => recipient.Name),
                    query);
                var entryId = SafeGet(() => addressEntry.ID);

                // This single candidate is added directly rather than through AddUniqueMatch, so
                // its entry ID is stored untrimmed.
                matches.Add(new ResolvedRecipientCandidate
                {
                    DisplayName = displayName,
                    SmtpAddress = smtpAddress,
                    EntryId = entryId,
                    Label = BuildCandidateLabel(displayName, smtpAddress)
                });

                return matches;
            }
            finally
            {
                ReleaseComObject(addressEntry);
                ReleaseComObject(recipient);
            }
        }

        private static List<ResolvedRecipientCandidate> TryResolveWithRedemption(string query)
        {
            var matches = new List<ResolvedRecipientCandidate>();
            RDOAddressBook addressBook = null;
            RDOAddressEntries entries = null;

            try
            {
                var session = API.MainThreadRDOSession;
                if (session == null)
                {
                    return matches;
                }

                addressBook = session.AddressBook;
                // ResolveNameEx can return several entries; the loop below reads them by 1-based
                // index up to Count.
                entries = addressBook?.ResolveNameEx(query);
                var entryCount = entries?.Count ?? 0;

                // The loop ends at the entry count or once 10 unique matches are held, whichever
                // comes first.
                for (var index = 1; index <= entryCount && matches.Count < MaximumReturnedMatches; index++)
                {
                    RDOAddressEntry entry = null;
                    try
                    {
                        entry = entries[index];
                        if (entry == null)
                        {
                            continue;
                        }

                        // An entry without a name is labelled with the query; the address prefers
                        // SMTPAddress and falls back to the raw Address.
                        AddUniqueMatch(
                            matches,
                            CoalesceNonBlank(SafeGet(() => entry.Name), query),
                            CoalesceNonBlank(SafeGet(() => entry.SMTPAddress), SafeGet(() => entry.Address)),
                            SafeGet(() => entry.EntryID));
                    }
                    finally
                    {
                        // Each entry is released within its own iteration, including one that
                        // AddUniqueMatch dropped as a duplicate.
                        ReleaseComObject(entry);
                    }
                }

                return matches;
            }
            finally
            {
                ReleaseComObject(entries);
                ReleaseComObject(addressBook);
            }
        }

        /// <summary>
        /// Blank values are stored as null and the others are trimmed. A candidate is dropped when
        /// its entry ID or its SMTP address equals one already held, ignoring case; for example, a
        /// second entry whose address differs only in letter case is skipped. A candidate with
        /// neither value is never treated as a duplicate.
        /// </summary>
        private static void AddUniqueMatch(
            List<ResolvedRecipientCandidate> matches,
            string displayName,
            string smtpAddress,
            string entryId)
        {
            if (matches == null)
            {
                return;
            }

            var normalizedDisplayName = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim();
            var normalizedSmtpAddress = string.IsNullOrWhiteSpace(smtpAddress) ? null : smtpAddress.Trim();
            var normalizedEntryId = string.IsNullOrWhiteSpace(entryId) ? null : entryId.Trim();

            foreach (var existingMatch in matches)
            {
                if (existingMatch == null)
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(normalizedEntryId) &&
                    string.Equals(existingMatch.EntryId, normalizedEntryId, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!string.IsNullOrWhiteSpace(normalizedSmtpAddress) &&
                    string.Equals(existingMatch.SmtpAddress, normalizedSmtpAddress, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            matches.Add(new ResolvedRecipientCandidate
            {
                DisplayName = normalizedDisplayName,
                SmtpAddress = normalizedSmtpAddress,
                EntryId = normalizedEntryId,
                Label = BuildCandidateLabel(normalizedDisplayName, normalizedSmtpAddress)
            });
        }

        /// <summary>
        /// Builds Name &lt;address&gt; when both parts are present, otherwise whichever part
        /// exists, and otherwise the fixed text Resolved recipient.
        /// </summary>
        private static string BuildCandidateLabel(string displayName, string smtpAddress)
        {
            if (!string.IsNullOrWhiteSpace(displayName) && !string.IsNullOrWhiteSpace(smtpAddress))
            {
                return displayName.Trim() + " <" + smtpAddress.Trim() + ">";
            }

            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName.Trim();
            }

            if (!string.IsNullOrWhiteSpace(smtpAddress))
            {
                return smtpAddress.Trim();
            }

            return "Resolved recipient";
        }

        /// <summary>
        /// Returns a trimmed address or null. GetExchangeUser is called outside SafeGet, so an
        /// exception from it propagates; a null user just falls through to the entry's Address and
        /// then to fallbackAddress.
        /// </summary>
        private static string GetSmtpAddress(Outlook.AddressEntry addressEntry, string fallbackAddress)
        {
            Outlook.ExchangeUser exchangeUser = null;

            try
            {
                string smtpAddress = null;
                if (addressEntry != null)
                {
                    exchangeUser = addressEntry.GetExchangeUser();
                    smtpAddress = SafeGet(() => exchangeUser?.PrimarySmtpAddress);
                    if (string.IsNullOrWhiteSpace(smtpAddress))
                    {
                        smtpAddress = SafeGet(() => addressEntry.Address);
                    }
                }

                if (string.IsNullOrWhiteSpace(smtpAddress))
                {
                    smtpAddress = fallbackAddress;
                }

                return string.IsNullOrWhiteSpace(smtpAddress) ? null : smtpAddress.Trim();
            }
            finally
            {
                ReleaseComObject(exchangeUser);
            }
        }

        /// <summary>
        /// A string query is taken as is; any other token type is converted with ToString, so a
        /// number 42 becomes "42". A missing or JSON null query ends up blank and fails validation.
        /// </summary>
        private static bool TryParseRequest(JObject arguments, out string query, out string validationMessage)
        {
            query = arguments?["query"]?.Type == JTokenType.String
                ? arguments["query"].Value<string>()
                : arguments?["query"]?.ToString();
            validationMessage = null;

            if (string.IsNullOrWhiteSpace(query))
            {
                validationMessage = "The resolve_name tool requires arguments.query as the person or mailbox text to resolve.";
                return false;
            }

            // Both lookups and the result summaries use this trimmed query.
            query = query.Trim();
            return true;
        }

        /// <summary>
        /// Returns the first non-blank value trimmed, or null when all are blank; for " ", "Sales",
        /// "x" it returns "Sales".
        /// </summary>
        private static string CoalesceNonBlank(params string[] values)
        {
            if (values == null)
            {
                return null;
            }

            for (var index = 0; index < values.Length; index++)
            {
                var value = values[index];
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// Swallows any exception from the read and returns default(T), so a failing COM property
        /// becomes null.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default(T) : getter();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Releases only COM wrappers and ignores release errors, so finally blocks can pass null
        /// or objects that were never obtained.
        /// </summary>
        private static void ReleaseComObject(object target)
        {
            if (target != null && Marshal.IsComObject(target))
            {
                try
                {
                    Marshal.ReleaseComObject(target);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Accepts a null toolCall by leaving CallId and Tool null; the reason text goes out as a
        /// JSON object with a single error field.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new { error = outputText })
            };
        }

        /// <summary>
        /// Internal outcome of ExecuteCore; Matches is created with the object, so it is never null
        /// and matchCount can be read even on failure.
        /// </summary>
        private sealed class ResolveNameExecutionResult
        {
            public bool Success { get; set; }

            public string Query { get; set; }

            public string Strategy { get; set; }

            public string ResultSummary { get; set; }

            public List<ResolvedRecipientCandidate> Matches { get; } = new List<ResolvedRecipientCandidate>();
        }

        /// <summary>
        /// One candidate as serialized into the tool output; Label is the readable form built by
        /// BuildCandidateLabel.
        /// </summary>
        private sealed class ResolvedRecipientCandidate
        {
            public string Label { get; set; }

            public string DisplayName { get; set; }

            public string SmtpAddress { get; set; }

            public string EntryId { get; set; }
        }
    }
}
