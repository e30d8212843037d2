/*
 * Lets at most one cancellable operation run at a time, and lets any caller cancel it. A caller
 * takes a fresh CancellationTokenSource from TryBegin, where null means one is already running. It
 * passes that source's token to the work and hands the same source back to Complete when done;
 * only then does the slot free up. One lock guards all state, and disposal happens after the lock
 * is released.
 */
using System;
using System.Threading;

namespace Skipper.Agent.Core
{
    public sealed class ExclusiveCancellationSlot : IDisposable
    {
        private readonly object syncRoot = new object();
        private CancellationTokenSource activeSource;

        public bool IsActive
        {
            get
            {
                lock (syncRoot)
                {
                    return activeSource != null;
                }
            }
        }

        public CancellationTokenSource TryBegin()
        {
            lock (syncRoot)
            {
                if (activeSource != null)
                {
                    return null;
                }

                activeSource = new CancellationTokenSource();
                return activeSource;
            }
        }

        /// <summary>
        /// Signals cancellation but keeps the source in place, so IsActive stays true and TryBegin
        /// keeps refusing until the owner calls Complete.
        /// </summary>
        public bool TryCancel()
        {
            lock (syncRoot)
            {
                if (activeSource == null)
                {
                    return false;
                }

                activeSource.Cancel();
                return true;
            }
        }

        /// <summary>
        /// A source that is no longer the active one is ignored, so a late or repeated Complete
        /// cannot release a newer operation.
        /// </summary>
        public void Complete(CancellationTokenSource cancellationSource)
        {
            CancellationTokenSource sourceToDispose = null;
            lock (syncRoot)
            {
                if (!ReferenceEquals(activeSource, cancellationSource))
                {
                    return;
                }

                sourceToDispose = activeSource;
                activeSource = null;
            }

            sourceToDispose?.Dispose();
        }

        /// <summary>
        /// Cancels before disposing, so work still holding the token sees cancellation rather than
        /// a silently abandoned source.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource sourceToDispose = null;
            lock (syncRoot)
            {
                sourceToDispose = activeSource;
                activeSource = null;
            }

            if (sourceToDispose == null)
            {
                return;
            }

            sourceToDispose.Cancel();
            sourceToDispose.Dispose();
        }
    }
}
