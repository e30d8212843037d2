/*
 * Holds one transcript event as a mutable set of properties: identity, kinds, item and text
 * fields, serialized payloads, token counts, visibility and creation time.
 */
using System;
using Skipper.Agent.Core;

namespace Skipper.Agent.DataAccess
{
    public sealed class TranscriptEventRecord
    {
        public long TranscriptEventId { get; set; }
        public TranscriptEventKind EventKind { get; set; }
        /// <summary>
        /// Nullable, so an unset surface kind reads as null rather than the enum's zero value.
        /// </summary>
        public TranscriptSurfaceKind? SurfaceKind { get; set; }
        public long? WindowHandle { get; set; }
        public string ItemIdentityKey { get; set; }
        public string ItemEntryId { get; set; }
        public string Subject { get; set; }
        public string SenderDisplayName { get; set; }
        public string DisplayText { get; set; }
        public string ContentText { get; set; }
        public string PayloadJson { get; set; }
        public string OutlookContextJson { get; set; }
        public string MemorySummaryText { get; set; }
        public AgentTurnScope? TurnScope { get; set; }
        public int? TokenCountEstimate { get; set; }
        public int? PromptTokenCount { get; set; }
        public int? CompletionTokenCount { get; set; }
        public int? TotalTokenCount { get; set; }
        /// <summary>
        /// Each new instance starts as "Visible" until a caller assigns another value.
        /// </summary>
        public string Visibility { get; set; } = "Visible";
        public string FtsText { get; set; }
        /// <summary>
        /// Set from the UTC clock when the object is constructed, unless a caller overwrites it.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    }
}
