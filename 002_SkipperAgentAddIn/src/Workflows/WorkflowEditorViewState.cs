/*
 * Plain data shapes for the workflow editor view: one state object for the name, trigger, status,
 * sections, permissions, pending-instruction handling and dictation, plus the conversation
 * messages and trigger choices it lists. No logic lives here, so whatever fills these settable
 * properties decides what they mean.
 */
using System.Collections.Generic;

namespace Skipper.Agent.AddIn.Workflows
{
    internal sealed class WorkflowEditorViewState
    {
        public string WorkflowName { get; set; }

        public string SelectedTriggerValue { get; set; }

        public string StatusLabel { get; set; }

        public string StatusTone { get; set; }

        public string StatusMessage { get; set; }

        public string ScopeText { get; set; }

        public string DecisionRulesText { get; set; }

        public string AllowedActionsText { get; set; }

        public string FallbacksText { get; set; }

        public string OpenQuestionsText { get; set; }

        public bool CanSave { get; set; }

        public bool CanViewMachineInstructions { get; set; }

        public bool CanClearConversation { get; set; }

        public bool IsBusy { get; set; }

        /// <summary>
        /// ClearPendingInstruction, FocusPendingInstruction and ReplacePendingInstructionText are
        /// independent flags; setting one changes neither the others nor PendingInstructionText.
        /// </summary>
        public bool ClearPendingInstruction { get; set; }

        public bool FocusPendingInstruction { get; set; }

        public bool ReplacePendingInstructionText { get; set; }

        public string PendingInstructionText { get; set; }

        public bool SupportsMicrophone { get; set; }

        public bool DictationBusyElsewhere { get; set; }

        public string DictationState { get; set; }

        /// <summary>
        /// Neither list has an initializer, so both start null until assigned and readers cannot
        /// assume an empty list.
        /// </summary>
        public List<WorkflowEditorConversationMessage> ConversationMessages { get; set; }

        public List<WorkflowEditorTriggerOption> TriggerOptions { get; set; }
    }

    internal sealed class WorkflowEditorConversationMessage
    {
        public string Role { get; set; }

        public string Author { get; set; }

        public string Text { get; set; }

        /// <summary>
        /// Text and Html are separate properties; nothing here keeps them consistent with each
        /// other.
        /// </summary>
        public string Html { get; set; }

        public string Variant { get; set; }
    }

    internal sealed class WorkflowEditorTriggerOption
    {
        public string Value { get; set; }

        public string Label { get; set; }
    }
}
