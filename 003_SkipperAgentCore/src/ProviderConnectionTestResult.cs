/*
 * Holds the outcome of one provider connection check: the operands, expected and returned sum, the
 * text and speech replies, and flags for which stages ran. Overall success is derived from
 * FailureKind alone.
 */
namespace Skipper.Agent.Core
{
    public sealed class ProviderConnectionTestResult
    {
        /// <summary>
        /// Computed rather than stored, so setting FailureKind to anything other than None is the
        /// only way to mark the check as failed.
        /// </summary>
        public bool Success
        {
            get { return FailureKind == ProviderConnectionFailureKind.None; }
        }

        public string Model { get; set; }

        public int LeftOperand { get; set; }

        public int RightOperand { get; set; }

        public int ExpectedSum { get; set; }

        /// <summary>
        /// Nullable, so null can mean no sum was recorded; zero is a real sum.
        /// </summary>
        public int? ActualSum { get; set; }

        public string ProviderReply { get; set; }

        public string SpeechModel { get; set; }

        public string SpeechProviderReply { get; set; }

        public ProviderConnectionFailureKind FailureKind { get; set; }

        public ProviderErrorInfo ProviderError { get; set; }

        public bool TextValidationSucceeded { get; set; }

        public bool SpeechTestAttempted { get; set; }

        public bool HasSpeechWarning { get; set; }
    }
}
