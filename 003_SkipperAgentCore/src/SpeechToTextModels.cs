/*
 * Defines the request and result shapes for speech-to-text. The request's GetValidated methods
 * trim caller values and replace blank ones with defaults: the supplied default model,
 * "dictation.wav" and "application/octet-stream". A result counts as successful only when no
 * failure kind is set and the transcript contains non-whitespace text.
 */
using System;

namespace Skipper.Agent.Core
{
    public sealed class SpeechToTextRequest
    {
        public string Model { get; set; }

        public string FileName { get; set; }

        public string MimeType { get; set; }

        public byte[] AudioBytes { get; set; }

        public TimeSpan Duration { get; set; }

        public string GetValidatedModel(string defaultModel)
        {
            // The defaultModel argument is returned as given, without trimming or a null check.
            return String.IsNullOrWhiteSpace(Model)
                ? defaultModel
                : Model.Trim();
        }

        public string GetValidatedFileName()
        {
            return String.IsNullOrWhiteSpace(FileName)
                ? "dictation.wav"
                : FileName.Trim();
        }

        public string GetValidatedMimeType()
        {
            return String.IsNullOrWhiteSpace(MimeType)
                ? "application/octet-stream"
                : MimeType.Trim();
        }
    }

    public sealed class SpeechToTextResult
    {
        public string Model { get; set; }

        public string Text { get; set; }

        public ProviderFailureKind FailureKind { get; set; }

        public int StatusCode { get; set; }

        public string ResponseContentType { get; set; }

        public string ErrorMessage { get; set; }

        public ProviderErrorInfo ProviderError { get; set; }

        public int? PromptTokenCount { get; set; }

        public int? CompletionTokenCount { get; set; }

        public int? TotalTokenCount { get; set; }

        public bool IsSuccess
        {
            get
            {
                // Example: FailureKind None with Text "  " gives false, so an empty transcription
                // is not a success even when there is no failure kind.
                return FailureKind == ProviderFailureKind.None
                    && String.IsNullOrWhiteSpace(Text) == false;
            }
        }
    }
}
