/*
 * Turns the Outlook message currently in view into a draft task when the agent calls the
 * create_task_from_message tool. ExecuteAsync checks the tool name and reads the message on the UI
 * thread. ExtractTaskDraftAsync then asks the configured language-model provider for structured
 * task fields. Back on the UI thread, CreateAndDisplayDraftTask creates a TaskItem, fills it
 * through ApplyDraftData and shows it without blocking. The result holds JSON with the draft's
 * entry id, inspector window handle, subject and the extracted data, plus token counts. Exceptions
 * other than cancellation are logged and returned as a failed result instead of propagating.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Skipper.Agent.DataAccess;

namespace Skipper.Agent.AddIn.Outlook
{
    internal sealed class CreateTaskFromMessageToolExecutor : IAgentToolExecutor
    {
        /// <summary>
        /// The tool name is compared without regard to case, so "Create_Task_From_Message" is also
        /// accepted.
        /// </summary>
        private const string ToolName = "create_task_from_message";

        private readonly PromptCatalog promptCatalog;
        private readonly IJsonApiTransport jsonTransport;

        /// <summary>
        /// Wires in the standard prompt catalog and HTTP transport. The internal overload lets a
        /// caller supply both, and rejects null for either.
        /// </summary>
        public CreateTaskFromMessageToolExecutor()
            : this(new PromptCatalog(), new HttpJsonApiTransport())
        {
        }

        internal CreateTaskFromMessageToolExecutor(
            PromptCatalog promptCatalog,
            IJsonApiTransport jsonTransport)
        {
            this.promptCatalog = promptCatalog ?? throw new ArgumentNullException(nameof(promptCatalog));
            this.jsonTransport = jsonTransport ?? throw new ArgumentNullException(nameof(jsonTransport));
        }

        public async Task<AgentToolResult> ExecuteAsync(
            AgentToolCall toolCall,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // Cancellation is checked before the null check, so a cancelled token throws even when
            // toolCall is null.
            cancellationToken.ThrowIfCancellationRequested();

            if (toolCall == null)
            {
                throw new ArgumentNullException(nameof(toolCall));
            }

            // A call for another tool gets a failure result rather than an exception, and no
            // Outlook or provider work is done.
            if (!string.Equals(toolCall.Tool, ToolName, StringComparison.OrdinalIgnoreCase))
            {
                return CreateFailure(
                    toolCall,
                    API.GetLocalizedString("CreateTask.ResultSummary.Failed"),
                    "This executor only supports create_task_from_message.");
            }

            try
            {
                // Local time is captured once, before the slow provider call, and passed into the
                // user prompt along with the message.
                var currentLocalTime = DateTimeOffset.Now;
                var messageContext = API.InvokeOnUiThread(
                    CurrentMessageContextReader.CaptureCurrentMessageContext,
                    "CreateTaskFromMessage.CaptureCurrentMessageContext");
                // ConfigureAwait(false) means the code after this may run off the UI thread. That
                // is why the draft is created through a second InvokeOnUiThread call.
                var extraction = await ExtractTaskDraftAsync(
                    messageContext,
                    currentLocalTime,
                    executionContext,
                    cancellationToken).ConfigureAwait(false);
                var draftData = extraction.DraftData;
                var displayResult = API.InvokeOnUiThread(
                    () => CreateAndDisplayDraftTask(messageContext, draftData),
                    "CreateTaskFromMessage.CreateAndDisplayDraftTask");

                return new AgentToolResult
                {
                    CallId = toolCall.CallId,
                    Tool = toolCall.Tool,
                    Success = true,
                    ResultSummary = API.GetLocalizedString("CreateTask.ResultSummary.DraftOpened"),
                    OutputText = JsonSerialization.Serialize(new
                    {
                        status = "draft_displayed",
                        sourceEntryId = messageContext.SourceEntryId,
                        draft = new
                        {
                            entryId = displayResult.EntryId,
                            inspectorHandle = displayResult.InspectorHandle,
                            subject = displayResult.Subject
                        },
                        data = draftData
                    }),
                    PromptTokenCount = extraction.PromptTokenCount,
                    CompletionTokenCount = extraction.CompletionTokenCount,
                    TotalTokenCount = extraction.TotalTokenCount
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it as cancellation, not as a failed
                // tool result.
                throw;
            }
            catch (Exception ex)
            {
                // The logger may be null. The exception message becomes the failure's output text.
                API.Logger?.Error(ex, "CreateTaskFromMessage failed.");
                return CreateFailure(
                    toolCall,
                    API.GetLocalizedString("CreateTask.ResultSummary.Failed"),
                    ex.Message);
            }
        }

        private async Task<TaskDraftExtractionResult> ExtractTaskDraftAsync(
            CreateContactMessageContext messageContext,
            DateTimeOffset currentLocalTime,
            AgentToolExecutionContext executionContext,
            CancellationToken cancellationToken)
        {
            // Settings are reloaded from the database on every call, so a provider or model change
            // takes effect on the next tool call.
            var settings = ConnectionSettingsStore.Load(API.DatabasePath);
            var provider = settings.CurrentProvider;
            var apiKey = settings.GetApiKey(provider);
            var model = settings.GetModel(provider);
            // An unconfigured provider throws here. ExecuteAsync catches this and turns it into a
            // failed result before any request is sent.
            if (!ConnectionProviderMetadataResolver.Resolve(provider).IsConfigured(settings))
            {
                throw new InvalidOperationException(
                    "The current provider must be configured to extract task details from the message.");
            }

            // A new client is built for each extraction around the shared transport.
            var client = new StructuredResponseClient(ProviderTextClientFactory.Create(provider, jsonTransport));
            var result = await client.SendAndParseAsync(
                apiKey,
                new StructuredResponseRequest
                {
                    Model = model,
                    SystemPrompt = promptCatalog.GetCreateTaskFromMessageExtractorPrompt(),
                    Messages = new[]
                    {
                        new AgentConversationItem
                        {
                            // Only one user message is sent. It holds the composed message context
                            // and the current time; the extractor prompt goes in as the system
                            // prompt.
                            Kind = AgentConversationItemKind.UserMessage,
                            VisibleText = CreateTaskFromMessagePromptComposer.ComposeUserPrompt(messageContext, currentLocalTime)
                        }
                    },
                    EnableWebSearch = false,
                    MaxTokens = 800,
                    MaxParseAttempts = 2,
                    OnProviderStreamEventAsync = executionContext?.OnProviderStreamEventAsync
                },
                TaskDraftParser.Parse,
                cancellationToken).ConfigureAwait(false);

            // A parse failure or null value throws. The provider's error message is used when
            // present, otherwise the fixed fallback text.
            if (!result.IsSuccess || result.Value == null)
            {
                throw new InvalidOperationException(result.ErrorMessage ?? "The task extractor did not return usable task data.");
            }

            // Token counts are the result's aggregate values, not those of a single attempt.
            return new TaskDraftExtractionResult
            {
                DraftData = result.Value,
                PromptTokenCount = result.AggregatePromptTokenCount,
                CompletionTokenCount = result.AggregateCompletionTokenCount,
                TotalTokenCount = result.AggregateTotalTokenCount
            };
        }

        /// <summary>
        /// Carries the parsed draft and token counts from the background step back to ExecuteAsync.
        /// </summary>
        private sealed class TaskDraftExtractionResult
        {
            public TaskDraftData DraftData { get; set; }
            public int? PromptTokenCount { get; set; }
            public int? CompletionTokenCount { get; set; }
            public int? TotalTokenCount { get; set; }
        }

        /// <summary>
        /// Fields that could not be read are left null so the result can still be built.
        /// </summary>
        private sealed class TaskDraftDisplayResult
        {
            public string EntryId { get; set; }
            public long? InspectorHandle { get; set; }
            public string Subject { get; set; }
        }

        private static TaskDraftDisplayResult CreateAndDisplayDraftTask(
            CreateContactMessageContext messageContext,
            TaskDraftData draftData)
        {
            var application = API.Application ?? throw new InvalidOperationException("Outlook is not available.");
            object createdItem = null;
            TaskItem draft = null;
            try
            {
                // If the new item is not a TaskItem, createdItem keeps the reference and the
                // finally block releases it.
                createdItem = application.CreateItem(OlItemType.olTaskItem);
                draft = createdItem as TaskItem;
                if (draft != null)
                {
                    // After a successful cast, draft owns the reference. Clearing createdItem
                    // stops the finally block from releasing the same object a second time.
                    createdItem = null;
                }

                if (draft == null)
                {
                    throw new InvalidOperationException("Outlook did not create a task item.");
                }

                ApplyDraftData(draft, messageContext, draftData);
                // Display(false) opens the task window non-modally, so this returns while the
                // draft stays open for the user.
                draft.Display(false);

                // Each read is wrapped so that a failing property getter, after the draft is
                // already shown, yields null instead of failing the tool call.
                return new TaskDraftDisplayResult
                {
                    EntryId = SafeGet(() => draft.EntryID),
                    InspectorHandle = SafeGetInspectorHandle(draft),
                    Subject = SafeGet(() => draft.Subject)
                };
            }
            finally
            {
                ReleaseComObject(draft);
                ReleaseComObject(createdItem);
            }
        }

        private static void ApplyDraftData(
            TaskItem task,
            CreateContactMessageContext messageContext,
            TaskDraftData draftData)
        {
            if (task == null)
            {
                return;
            }

            // Subject fallback order: the extracted subject, then the message subject, then
            // "Task". For example, "  Call back  " becomes "Call back".
            var subject = !string.IsNullOrWhiteSpace(draftData?.Subject)
                ? draftData.Subject.Trim()
                : !string.IsNullOrWhiteSpace(messageContext?.Subject)
                    ? messageContext.Subject.Trim()
                    : "Task";
            task.Subject = subject;

            DateTimeOffset dueDateTimeOffset;
            // The due date is set only when the extracted text parses. Otherwise the item keeps
            // the due date Outlook gave it. The offset is converted to the machine's local time.
            if (TryParseDateTimeOffset(draftData?.DueDateTimeOffset, out dueDateTimeOffset))
            {
                task.DueDate = dueDateTimeOffset.LocalDateTime;
            }

            // Matching trims and ignores case, so " HIGH " maps to high. Null, empty or unknown
            // values map to normal.
            task.Importance = ParseImportance(draftData?.Importance);
            task.Body = BuildBody(draftData?.Summary, messageContext?.BodyText);
        }

        private static OlImportance ParseImportance(string importance)
        {
            switch ((importance ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "high":
                    return OlImportance.olImportanceHigh;
                case "low":
                    return OlImportance.olImportanceLow;
                default:
                    return OlImportance.olImportanceNormal;
            }
        }

        /// <summary>
        /// Blank inputs count as missing. Summary only gives the summary, body only gives the body,
        /// and neither gives an empty string. With both, the summary comes first, then a line of 40
        /// dashes between blank lines, then the message body.
        /// </summary>
        private static string BuildBody(string summary, string messageBody)
        {
            var safeSummary = string.IsNullOrWhiteSpace(summary) ? null : summary.Trim();
            var safeBody = string.IsNullOrWhiteSpace(messageBody) ? null : messageBody.Trim();
            if (string.IsNullOrWhiteSpace(safeSummary))
            {
                return safeBody ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(safeBody))
            {
                return safeSummary;
            }

            return $"{safeSummary}{Environment.NewLine}{Environment.NewLine}----------------------------------------{Environment.NewLine}{Environment.NewLine}{safeBody}";
        }

        /// <summary>
        /// Invariant culture is tried first and the current culture only when that fails, so an
        /// ambiguous format is read the invariant way. A null or blank value fails both attempts.
        /// </summary>
        private static bool TryParseDateTimeOffset(string value, out DateTimeOffset parsed)
        {
            if (DateTimeOffset.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces,
                    out parsed))
            {
                return true;
            }

            return DateTimeOffset.TryParse(
                value,
                CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out parsed);
        }

        /// <summary>
        /// Returns null when there is no inspector or its window handle is zero. The inspector
        /// reference is released in every case.
        /// </summary>
        private static long? SafeGetInspectorHandle(TaskItem draft)
        {
            Inspector inspector = null;
            try
            {
                inspector = draft?.GetInspector;
                if (inspector == null)
                {
                    return null;
                }

                var handle = OutlookWindowInterop.GetWindowHandle(inspector);
                return handle == IntPtr.Zero ? (long?)null : handle.ToInt64();
            }
            finally
            {
                ReleaseComObject(inspector);
            }
        }

        /// <summary>
        /// Every exception is swallowed and turned into the type's default value. A null getter
        /// also gives the default.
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
        /// Objects that are not COM objects are ignored. Errors during release are swallowed so
        /// cleanup in finally blocks cannot hide the original outcome.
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
        /// Works with a null toolCall, leaving CallId and Tool null. The text is wrapped as a JSON
        /// object with a message field.
        /// </summary>
        private static AgentToolResult CreateFailure(
            AgentToolCall toolCall,
            string summary,
            string outputText)
        {
            return new AgentToolResult
            {
                CallId = toolCall?.CallId,
                Tool = toolCall?.Tool,
                Success = false,
                ResultSummary = summary,
                OutputText = JsonSerialization.Serialize(new
                {
                    message = outputText
                })
            };
        }
    }
}
