namespace Skipper.Agent.AddIn.Outlook
{
	/// <summary>
	/// Describes a newest-to-oldest mail memory slice that fits a streaming engine token budget.
	/// </summary>
	internal sealed class MailMemoryKnowledgeStreamingBudgetSelection
	{
		/// <summary>Gets or sets the number of candidate mail memory rows before token trimming.</summary>
		public int CandidateMessageCount { get; set; }

		/// <summary>Gets or sets the number of selected newest mail memory rows.</summary>
		public int SelectedMessageCount { get; set; }

		/// <summary>Gets or sets the number of oldest mail memory rows skipped by the token budget.</summary>
		public int SkippedOldestMessageCount { get; set; }

		/// <summary>Gets or sets the estimated token count before newest-to-oldest trimming.</summary>
		public long EstimatedUntrimmedRunTokens { get; set; }

		/// <summary>Gets or sets the estimated token count for the selected mail memory rows.</summary>
		public long EstimatedSelectedRunTokens { get; set; }

		/// <summary>Gets or sets the estimated untrimmed run context chunk count.</summary>
		public int EstimatedUntrimmedChunkCount { get; set; }

		/// <summary>Gets or sets the estimated selected run context chunk count.</summary>
		public int EstimatedSelectedChunkCount { get; set; }

		/// <summary>Gets or sets the configured soft run budget.</summary>
		public int MaxEstimatedRunTokens { get; set; }

		/// <summary>Gets or sets the selected mail memory row ids, ordered from newest to oldest.</summary>
		public long[] SelectedMailMemoryIds { get; set; } = System.Array.Empty<long>();

		/// <summary>Gets or sets the selected estimated record tokens, ordered from newest to oldest.</summary>
		public int[] SelectedRecordTokens { get; set; } = System.Array.Empty<int>();

		/// <summary>Gets or sets the oldest selected MailMemory time in UTC when known.</summary>
		public System.DateTime? OldestSelectedMessageUtc { get; set; }

		/// <summary>Gets or sets the newest selected MailMemory time in UTC when known.</summary>
		public System.DateTime? NewestSelectedMessageUtc { get; set; }
	}
}
