using Newtonsoft.Json;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// One bubble in the pane thread. Role is "user" or "assistant"; user bubbles carry Text,
    /// assistant bubbles carry Html. Id is the transcript event id used by copy-message.
    /// </summary>
    internal sealed class PaneConversationMessage
    {
        public long? Id { get; set; }

        public string Role { get; set; }

        public string Text { get; set; }

        public string Html { get; set; }

        public string Variant { get; set; }

        public string FooterHtml { get; set; }

        public string ApprovalState { get; set; }

        public PaneConversationSuggestedAction[] SuggestedActions { get; set; }
    }

    internal sealed class PaneConversationSuggestedAction
    {
        public string Id { get; set; }

        public string Label { get; set; }

        public string Description { get; set; }

        public string AgentInstruction { get; set; }

        /// <summary>
        /// The message-action kind of an id "suggested_message_action.&lt;kind&gt;"; null for other
        /// actions, such as the model's follow-ups and question choices. Not sent to the page.
        /// </summary>
        [JsonIgnore]
        public string CategoryKey
        {
            get
            {
                return Id != null && Id.StartsWith("suggested_message_action.", System.StringComparison.Ordinal)
                    ? SuggestedMessageActionCatalog.NormalizeKind(Id.Substring("suggested_message_action.".Length))
                    : null;
            }
        }
    }

    internal sealed class PaneMailMemoryCaptureStatus
    {
        public bool IsRunning { get; set; }

        public bool IsCancellationRequested { get; set; }

        public string Text { get; set; }

        public string LinkText { get; set; }
    }

    /// <summary>
    /// The whole pane state, sent as one "replay-state" message after the page (re)loads. A null
    /// ReplaceThreadMessages leaves the page's thread as it is.
    /// </summary>
    internal sealed class PaneReplayPayload
    {
        [JsonProperty("type")]
        public string Type
        {
            get { return "replay-state"; }
        }

        public string StateKey { get; set; }

        public bool CanSend { get; set; }

        public bool SupportsMicrophone { get; set; }

        public bool DictationBusyElsewhere { get; set; }

        public string Provider { get; set; }

        public string Model { get; set; }

        public string PermissionMode { get; set; }

        public string ReasoningProfile { get; set; }

        public int ComposerHeight { get; set; }

        public bool PreserveThreadBottom { get; set; }

        public string DictationState { get; set; }

        public string ActionMode { get; set; }

        public PaneConversationSuggestedAction[] SuggestedMessageActions { get; set; }

        public PaneMailMemoryCaptureStatus MailMemoryCapture { get; set; }

        public PaneConversationMessage[] ReplaceThreadMessages { get; set; }

        public bool ForceScrollToBottom { get; set; }

        public int ScrollSettleDurationMs { get; set; }
    }
}
