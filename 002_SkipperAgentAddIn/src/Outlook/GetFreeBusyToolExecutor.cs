/*
 * Answers the get_free_busy agent tool with the current Outlook user's availability over a
 * requested range. ExecuteAsync validates and parses the call, then runs ExecuteCore on the UI
 * thread via API.InvokeOnUiThread. ExecuteCore asks Outlook for a free/busy string starting at
 * local midnight of the range's start date. It hands that string to FreeBusyBlockBuilder together
 * with the range and interval. The result is returned as JSON in an AgentToolResult. Parse and
 * runtime failures become results with Success false, while a null call or a cancelled token
 * throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;
using API = Skipper.Agent.AddIn.Utils.API;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal sealed class GetFreeBusyToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// Tool name this executor answers to. Incoming names are compared case-insensitively, and
        /// results always echo this exact spelling.
        /// </summary>
        private const string ToolName = "get_free_busy";
        /// <summary>
        /// DASL property name read through PropertyAccessor as the third fallback when resolving
        /// the user's SMTP address.
        /// </summary>
        private const string DaslSmtpAddress = "http://schemas.microsoft.com/mapi/proptag/0x39FE001E";

        /// <summary>
        /// Runs synchronously and wraps its outcome in a completed task. The token is checked only
        /// once, at entry.
        /// </summary>
        public Task<AgentToolResult> ExecuteAsync(AgentToolCall toolCall, AgentToolExecutionContext executionContext, CancellationToken cancellationToken)
        {
            // Cancellation and the null check sit outside the try block, so they surface as
            // exceptions rather than failure results.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            if (!string.Equals(toolCall.Tool, ToolName, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(CreateFailure(toolCall, "Unsupported tool request.", "This executor only supports get_free_busy."));
            }

            // The current time is passed in so the parser can resolve defaults or relative values
            // against one fixed instant.
            if (!CalendarToolRequestParser.TryParseGetFreeBusyRequest(toolCall.Arguments, DateTimeOffset.Now, out GetFreeBusyRequest request, out string requestError))
            {
                return Task.FromResult(CreateFailure(toolCall, "Free/busy request was invalid.", requestError));
            }

            API.Logger?.Info(
                "GetFreeBusy starting. CallId={0}, Start={1}, End={2}, IntervalMinutes={3}.",
                toolCall.CallId ?? string.Empty,
                request.Start.ToString("O"),
                request.End.ToString("O"),
                request.IntervalMinutes);

            try
            {
                // Outlook objects are touched only inside ExecuteCore, which runs on the UI thread
                // under the label "GetFreeBusy".
                FreeBusyExecutionResult execution = API.InvokeOnUiThread(() => ExecuteCore(request), "GetFreeBusy");
                AgentToolResult result = new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = ToolName,
                    Success = true,
                    ResultSummary = execution.ResultSummary
                };

                // Range bounds use the "O" round-trip format with offset. coveredEnd and
                // isTruncated tell the caller how far the returned blocks actually reach.
                result.OutputText = JsonSerialization.Serialize(new
                {
                    success = true,
                    profileName = execution.ProfileName,
                    user = new
                    {
                        displayName = execution.UserDisplayName,
                        smtpAddress = execution.UserSmtpAddress
                    },
                    rangeStart = request.Start.ToString("O"),
                    rangeEnd = request.End.ToString("O"),
                    intervalMinutes = request.IntervalMinutes,
                    coveredEnd = execution.Availability.CoveredEnd.ToString("O"),
                    isTruncated = execution.Availability.IsTruncated,
                    blocks = execution.Availability.Blocks
                });

                return Task.FromResult(result);
            }
            catch (Exception ex)
            {
                // Any exception from the Outlook work, including the InvalidOperationExceptions
                // thrown in ExecuteCore, becomes a failure result carrying its message.
                API.Logger?.Error(ex, "get_free_busy failed unexpectedly. CallId={0}.", toolCall.CallId);
                return Task.FromResult(CreateFailure(toolCall, "Getting free/busy failed.", ex.Message));
            }
        }

        /// <summary>
        /// Must run on the UI thread. It throws when the user or free/busy data is unavailable, and
        /// it releases the recipient and address entry whatever happens.
        /// </summary>
        private static FreeBusyExecutionResult ExecuteCore(GetFreeBusyRequest request)
        {
            Outlook.Application application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            Outlook.Recipient currentUser = null;
            Outlook.AddressEntry addressEntry = null;

            try
            {
                // Either a null Session or a null CurrentUser leaves the entry unresolved and
                // leads to the exception below.
                currentUser = application.Session?.CurrentUser;
                addressEntry = currentUser?.AddressEntry;
                if (currentUser == null || addressEntry == null)
                {
                    throw new InvalidOperationException("The current Outlook user could not be resolved for free/busy.");
                }

                // A true third argument asks for the complete format, with one status character
                // per interval. An exception inside the call is turned into null by SafeGet and
                // then reported by the check that follows.
                string rawFreeBusy = SafeGet(() => addressEntry.GetFreeBusy(request.Start.LocalDateTime, request.IntervalMinutes, true));
                if (string.IsNullOrWhiteSpace(rawFreeBusy))
                {
                    throw new InvalidOperationException("Outlook did not return free/busy data for the current user.");
                }

                // Local midnight of the start date, as Outlook uses; for a start of 14:30
                // with 60-minute intervals, slot 14 covers 14:00 to 15:00.
                DateTimeOffset scheduleBase = new DateTimeOffset(request.Start.LocalDateTime.Date);
                // The builder receives both the schedule base and the requested bounds, so it can
                // map character positions to times and clip them to the range.
                FreeBusyBuildResult buildResult = FreeBusyBlockBuilder.Build(scheduleBase, request.Start, request.End, request.IntervalMinutes, rawFreeBusy);

                // Display name and profile may be null. The SMTP address is looked up through a
                // fallback chain, with the recipient's own Address passed in as the last resort.
                return new FreeBusyExecutionResult
                {
                    ProfileName = SafeGet(() => application.Session?.CurrentProfileName),
                    UserDisplayName = SafeGet(() => currentUser.Name),
                    UserSmtpAddress = GetSmtpAddress(addressEntry, SafeGet(() => currentUser.Address)),
                    Availability = buildResult,
                    ResultSummary = buildResult.Blocks.Count == 0
                        ? "No free/busy blocks were returned for the requested range."
                        : "Loaded free/busy blocks for the requested range." + (buildResult.IsTruncated ? " Outlook returned only partial coverage." : string.Empty)
                };
            }
            finally
            {
                // The address entry is released before the recipient it was obtained from.
                ReleaseComObject(addressEntry);
                ReleaseComObject(currentUser);
            }
        }

        /// <summary>
        /// Tries each source in turn until one gives a non-blank value: Exchange user, Exchange
        /// distribution list, the DASL property, then the entry's Address, then fallbackAddress. It
        /// returns the trimmed value, or null when every source is blank.
        /// </summary>
        private static string GetSmtpAddress(Outlook.AddressEntry addressEntry, string fallbackAddress)
        {
            Outlook.ExchangeUser exchangeUser = null;
            Outlook.ExchangeDistributionList distributionList = null;
            Outlook.PropertyAccessor propertyAccessor = null;

            try
            {
                string smtpAddress = null;

                if (addressEntry != null)
                {
                    exchangeUser = SafeGet(() => addressEntry.GetExchangeUser());
                    smtpAddress = SafeGet(() => exchangeUser?.PrimarySmtpAddress);

                    if (string.IsNullOrWhiteSpace(smtpAddress))
                    {
                        distributionList = SafeGet(() => addressEntry.GetExchangeDistributionList());
                        smtpAddress = SafeGet(() => distributionList?.PrimarySmtpAddress);
                    }

                    if (string.IsNullOrWhiteSpace(smtpAddress))
                    {
                        propertyAccessor = SafeGet(() => addressEntry.PropertyAccessor);
                        // The "as string" cast turns a non-string property value into null, which
                        // moves the chain on to the next source.
                        smtpAddress = SafeGet(() => propertyAccessor?.GetProperty(DaslSmtpAddress) as string);
                    }

                    if (string.IsNullOrWhiteSpace(smtpAddress))
                    {
                        smtpAddress = SafeGet(() => addressEntry.Address);
                    }
                }

                if (string.IsNullOrWhiteSpace(smtpAddress))
                {
                    // Also used when addressEntry is null, in which case the recipient address is
                    // the only source.
                    smtpAddress = fallbackAddress;
                }

                return string.IsNullOrWhiteSpace(smtpAddress) ? null : smtpAddress.Trim();
            }
            finally
            {
                // Only the intermediate objects created here are released. The caller owns
                // addressEntry.
                ReleaseComObject(propertyAccessor);
                ReleaseComObject(distributionList);
                ReleaseComObject(exchangeUser);
            }
        }

        /// <summary>
        /// Same behaviour as in CalendarEventRangeReader: any exception becomes default(T).
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default : getter();
            }
            catch
            {
                return default;
            }
        }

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
        /// Uses toolCall?.CallId, so it tolerates a null call. The error detail goes into the JSON
        /// OutputText, and the summary is a short fixed phrase.
        /// </summary>
        private static AgentToolResult CreateFailure(AgentToolCall toolCall, string summary, string detail)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = ToolName,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    success = false,
                    error = detail
                })
            };
        }

        /// <summary>
        /// Carries plain values out of the UI-thread call, so no COM object crosses back to the
        /// caller.
        /// </summary>
        private sealed class FreeBusyExecutionResult
        {
            public string ProfileName { get; set; }
            public string UserDisplayName { get; set; }
            public string UserSmtpAddress { get; set; }
            public string ResultSummary { get; set; }
            public FreeBusyBuildResult Availability { get; set; }
        }
    }
}
