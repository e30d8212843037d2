/*
 * Holds captured audio with its MIME type and an optional duration. It also defines an exception
 * that carries a VoiceCaptureFailureKind alongside the message, which catch blocks can read from
 * Kind. The second constructor also keeps the underlying exception.
 */
using System;

namespace Skipper.Agent.Core
{
    public sealed class VoiceCaptureResult
    {
        public string MimeType { get; set; }

        public byte[] AudioBytes { get; set; }

        public TimeSpan? Duration { get; set; }
    }

    public sealed class VoiceCaptureException : Exception
    {
        public VoiceCaptureException(
            VoiceCaptureFailureKind kind,
            string message)
            : base(message)
        {
            Kind = kind;
        }

        public VoiceCaptureException(
            VoiceCaptureFailureKind kind,
            string message,
            Exception innerException)
            : base(message, innerException)
        {
            Kind = kind;
        }

        public VoiceCaptureFailureKind Kind { get; }
    }
}
