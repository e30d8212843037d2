/*
 * Voice capture: a disposable service that starts recording, then either stops and returns a
 * result or cancels, plus the kinds of capture failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Skipper.Agent.Core
{
    public enum VoiceCaptureFailureKind
    {
        Unknown = 0,
        NoDevice = 1,
        AccessDenied = 2,
        StartFailed = 3,
        StopFailed = 4,
        Cancelled = 5
    }

    public interface IVoiceCaptureService : IDisposable
    {
        Task StartAsync(CancellationToken cancellationToken = default(CancellationToken));
        /// <summary>
        /// Only stopping returns a VoiceCaptureResult; CancelAsync completes with no value, so a
        /// cancelled capture yields no result.
        /// </summary>
        Task<VoiceCaptureResult> StopAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task CancelAsync(CancellationToken cancellationToken = default(CancellationToken));
    }
}
