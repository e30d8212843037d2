using System;

namespace Skipper.Agent.AddIn.Outlook
{
	/// <summary>
	/// Describes the result of a mailbox-to-workspace knowledge learning run.
	/// </summary>
	internal sealed class MailMemoryKnowledgeLearningResult
	{
		/// <summary>Gets or sets the number of messages that were available for learning.</summary>
		public int AvailableMessageCount
		{
			get;
			set;
		}

		/// <summary>Gets or sets the number of messages that were processed into learning chunks.</summary>
		public int ProcessedMessageCount
		{
			get;
			set;
		}

		/// <summary>Gets or sets the number of mail memory chunks processed.</summary>
		public int ChunkCount
		{
			get;
			set;
		}

		/// <summary>Gets or sets the number of new learning entries created in MEMORY.md.</summary>
		public int CreatedLearningCount
		{
			get;
			set;
		}

		/// <summary>Gets or sets the number of learning entries updated in MEMORY.md.</summary>
		public int UpdatedLearningCount
		{
			get;
			set;
		}

		/// <summary>Gets or sets the number of chunks where the sampled brain reported no durable learnings.</summary>
		public int NoChangeChunkCount
		{
			get;
			set;
		}

		/// <summary>Gets or sets the number of messages skipped because the configured token budget was reached.</summary>
		public int SkippedOldestMessageCount
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the configured soft budget for selected learning input tokens in this run.
		/// This limits the number of selected messages, not the final prompt size, because MailMemory rows can be summarized.
		/// Zero means unlimited.
		/// </summary>
		public int MaxRunTokenBudget
		{
			// Zero disables the budget, so code comparing against it has to check for zero before
			// treating it as a cap.
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the estimated selected input tokens for this run.
		/// This always includes the current learning-run context; it does not compare cumulative history.
		/// </summary>
		public long EstimatedRunTokenCount
		{
			// This is a long while the budget is an int, so summed estimates over many rows can
			// exceed the int range without wrapping.
			get;
			set;
		}

		/// <summary>Gets or sets the last reported prompt token count when exact usage is available.</summary>
		public int? PromptTokenCount
		{
			// Null means the engine reported no exact usage; zero is a real reported count and
			// must not be read as missing.
			get;
			set;
		}

		/// <summary>Gets or sets the last reported completion token count when exact usage is available.</summary>
		public int? CompletionTokenCount
		{
			get;
			set;
		}

		/// <summary>Gets or sets the last reported total token count when exact usage is available.</summary>
		public int? TotalTokenCount
		{
			get;
			set;
		}

		/// <summary>Gets or sets the oldest processed message timestamp in UTC when available.</summary>
		public DateTime? OldestProcessedMessageUtc
		{
			// Both timestamps stay null when no message was processed, so the range is only
			// meaningful when ProcessedMessageCount is above zero.
			get;
			set;
		}

		/// <summary>Gets or sets the newest processed message timestamp in UTC when available.</summary>
		public DateTime? NewestProcessedMessageUtc
		{
			get;
			set;
		}

		/// <summary>Creates an empty learning result.</summary>
		public static MailMemoryKnowledgeLearningResult Empty(int availableMessageCount = 0)
		{
			// Only the available count is set; every other count stays zero and every token and
			// time field stays null, so a caller can tell an empty run from one that reported
			// usage.
			return new MailMemoryKnowledgeLearningResult
			{
				AvailableMessageCount = availableMessageCount
			};
		}
	}
}
