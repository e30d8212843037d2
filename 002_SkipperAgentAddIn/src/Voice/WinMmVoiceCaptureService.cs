/*
 * Records microphone audio through the winmm waveIn API into memory and returns it as a WAV
 * payload. StartAsync opens the default input device as 16 kHz mono 16-bit PCM, queues four pinned
 * buffers, starts capture and launches a background loop. Every 20 ms that loop copies filled
 * buffers into a MemoryStream and hands them back to the device. StopAsync and CancelAsync stop
 * and reset the device, end the loop, and release the buffers and the handle; StopAsync also does
 * a final drain and encodes the collected PCM. All shared state is guarded by syncRoot, and a
 * second StartAsync throws while a capture is active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn.Voice
{
    internal sealed class WinMmVoiceCaptureService : IVoiceCaptureService, IDisposable
    {
        /// <summary>
        /// The value -1 asks winmm to choose the default input device instead of a specific device
        /// index.
        /// </summary>
        private const int WAVE_MAPPER = -1;
        private const int WAVE_FORMAT_PCM = 0x0001;
        private const int MMSYSERR_NOERROR = 0;
        private const int MMSYSERR_ERROR = 1;
        private const int MMSYSERR_BADDEVICEID = 2;
        private const int MMSYSERR_ALLOCATED = 4;
        private const int MMSYSERR_NODRIVER = 6;
        private const int MMSYSERR_NOMEM = 7;
        private const int MMSYSERR_NOTSUPPORTED = 8;
        private const int WAVERR_BADFORMAT = 32;
        /// <summary>
        /// The driver sets this header flag once it has filled or returned a buffer;
        /// DrainCompletedBuffers polls for it because waveInOpen is given no callback.
        /// </summary>
        private const int WHDR_DONE = 0x00000001;
        private const int SampleRate = 16000;
        private const short Channels = 1;
        private const short BitsPerSample = 16;
        /// <summary>
        /// Each buffer holds 3200 bytes; at 16000 samples/s and 2 bytes per sample (32000 bytes/s)
        /// that is 100 ms of audio, so four buffers queue 400 ms, well ahead of the 20 ms polling
        /// interval.
        /// </summary>
        private const int BufferCount = 4;
        private const int BufferSize = 3200;

        private readonly object syncRoot = new object();

        private IntPtr waveInHandle;
        private List<WaveInBuffer> buffers;
        private MemoryStream pcmStream;
        private CancellationTokenSource monitorCancellationSource;
        private Task monitorTask;
        /// <summary>
        /// Used only to compute the reported duration; default(DateTime) means no capture has
        /// started.
        /// </summary>
        private DateTime captureStartedUtc;
        private bool isRecording;
        /// <summary>
        /// Set before the device is stopped so the monitor loop stops handing buffers back to
        /// winmm.
        /// </summary>
        private bool stopRequested;
        /// <summary>
        /// Holds an exception raised inside the background loop until StopAsync rethrows it as the
        /// inner exception.
        /// </summary>
        private Exception monitorFailure;
        private bool disposed;

        public Task StartAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            // The token is checked only here; it is not passed to any of the native calls that
            // follow.
            cancellationToken.ThrowIfCancellationRequested();

            lock (syncRoot)
            {
                ThrowIfDisposed();
                if (isRecording)
                {
                    throw new InvalidOperationException("Voice capture is already active.");
                }

                // A device count of zero becomes a NoDevice failure before any native handle is
                // opened.
                if (NativeMethods.waveInGetNumDevs() == 0)
                {
                    throw new VoiceCaptureException(VoiceCaptureFailureKind.NoDevice, "No microphone input device is available.");
                }
            }

            // The handle and buffers are built in locals and published to fields only after
            // waveInStart succeeds, so a failure part way through leaves the fields untouched and
            // the catch block releases what was created.
            WAVEFORMATEX format = CreateCaptureFormat();
            IntPtr handle = IntPtr.Zero;
            List<WaveInBuffer> localBuffers = new List<WaveInBuffer>(BufferCount);

            try
            {
                // Passing a null callback with flags 0 means completion is found by polling header
                // flags. Unmapped error codes are reported as AccessDenied.
                ThrowOnMmResult(
                    NativeMethods.waveInOpen(out handle, WAVE_MAPPER, ref format, IntPtr.Zero, IntPtr.Zero, 0),
                    VoiceCaptureFailureKind.AccessDenied,
                    "Failed to open the default microphone.");

                for (int index = 0; index < BufferCount; index++)
                {
                    WaveInBuffer buffer = new WaveInBuffer(BufferSize);
                    // The buffer joins the list before it is prepared, so cleanup still disposes
                    // it if preparing or queueing fails.
                    localBuffers.Add(buffer);

                    ThrowOnMmResult(
                        NativeMethods.waveInPrepareHeader(handle, buffer.HeaderPointer, WaveInBuffer.HeaderSize),
                        VoiceCaptureFailureKind.AccessDenied,
                        "Failed to prepare a microphone buffer.");

                    ThrowOnMmResult(
                        NativeMethods.waveInAddBuffer(handle, buffer.HeaderPointer, WaveInBuffer.HeaderSize),
                        VoiceCaptureFailureKind.AccessDenied,
                        "Failed to queue a microphone buffer.");
                }

                ThrowOnMmResult(
                    NativeMethods.waveInStart(handle),
                    VoiceCaptureFailureKind.AccessDenied,
                    "Failed to start microphone capture.");

                lock (syncRoot)
                {
                    waveInHandle = handle;
                    buffers = localBuffers;
                    pcmStream = new MemoryStream();
                    captureStartedUtc = DateTime.UtcNow;
                    stopRequested = false;
                    isRecording = true;
                    monitorFailure = null;
                    monitorCancellationSource = new CancellationTokenSource();
                    // The loop is started inside the lock after every field is set, so its first
                    // drain already sees the handle, buffers and stream.
                    monitorTask = Task.Run(() => MonitorBuffersAsync(monitorCancellationSource.Token));
                }

                return Task.CompletedTask;
            }
            catch
            {
                // Unprepares and disposes any buffers created so far and closes the handle; if
                // waveInOpen failed the handle is zero, so only the buffers are disposed.
                CleanupCaptureHandle(handle, localBuffers);
                throw;
            }
        }

        public async Task<VoiceCaptureResult> StopAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            IntPtr handle;
            Task drainTask;
            lock (syncRoot)
            {
                ThrowIfDisposed();
                if (!isRecording || waveInHandle == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Voice capture is not active.");
                }

                // Marking the stop under the lock makes the monitor loop skip requeueing the
                // buffers that waveInReset is about to return.
                stopRequested = true;
                handle = waveInHandle;
                drainTask = monitorTask;
            }

            ThrowOnMmResult(
                NativeMethods.waveInStop(handle),
                VoiceCaptureFailureKind.Unknown,
                "Failed to stop microphone capture.");

            // Reset returns every still-queued buffer marked done, including a partly filled one,
            // so its recorded bytes can be collected by the final drain.
            ThrowOnMmResult(
                NativeMethods.waveInReset(handle),
                VoiceCaptureFailureKind.Unknown,
                "Failed to flush the microphone buffers.");

            // After a 40 ms pause, done buffers are copied once more with requeue disabled. Both
            // this drain and the loop take syncRoot, and cleared WHDR_DONE flags keep a buffer
            // from being copied twice.
            await Task.Delay(40, cancellationToken).ConfigureAwait(false);
            DrainCompletedBuffers(false);
            CancelMonitorLoop();
            await AwaitMonitorTaskAsync(drainTask).ConfigureAwait(false);

            byte[] pcmBytes;
            TimeSpan duration;
            Exception failure;
            List<WaveInBuffer> localBuffers;
            CancellationTokenSource localCancellationSource;

            lock (syncRoot)
            {
                // Duration is wall-clock time from start to this point, not derived from the byte
                // count; for example, 48000 PCM bytes would be 1.5 s of audio, but a slow stop
                // reports more.
                pcmBytes = pcmStream != null ? pcmStream.ToArray() : Array.Empty<byte>();
                duration = captureStartedUtc == default(DateTime)
                    ? TimeSpan.Zero
                    : DateTime.UtcNow - captureStartedUtc;

                failure = monitorFailure;
                localBuffers = buffers;
                localCancellationSource = monitorCancellationSource;

                // Fields return to their idle values so a new StartAsync can follow on the same
                // instance.
                buffers = null;
                monitorCancellationSource = null;
                monitorTask = null;
                pcmStream?.Dispose();
                pcmStream = null;
                isRecording = false;
                stopRequested = false;
                monitorFailure = null;
                captureStartedUtc = default(DateTime);
                waveInHandle = IntPtr.Zero;
            }

            // The token source is disposed and native resources are freed outside the lock, using
            // the locals captured above.
            localCancellationSource?.Dispose();
            CleanupCaptureHandle(handle, localBuffers);

            // A loop failure is raised only after every resource has been released, so the
            // instance is already idle when the caller sees the exception.
            if (failure != null)
            {
                throw new VoiceCaptureException(
                    VoiceCaptureFailureKind.Unknown,
                    "Microphone capture ended with an internal buffer-processing failure.",
                    failure);
            }

            // The WAV header is built from the same rate, channel and bit-depth constants used to
            // open the device, so the bytes and header agree.
            return new VoiceCaptureResult
            {
                MimeType = "audio/wav",
                AudioBytes = WaveFileEncoder.EncodePcm(SampleRate, Channels, BitsPerSample, pcmBytes),
                Duration = duration
            };
        }

        public async Task CancelAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            Task drainTask;
            List<WaveInBuffer> localBuffers;
            CancellationTokenSource localCancellationSource;
            IntPtr handle;

            lock (syncRoot)
            {
                // Returns silently when nothing is active, unlike StopAsync, and has no disposed
                // check, which lets Dispose call it.
                if (!isRecording && waveInHandle == IntPtr.Zero)
                {
                    return;
                }

                handle = waveInHandle;
                stopRequested = true;
                drainTask = monitorTask;
            }

            if (handle != IntPtr.Zero)
            {
                // Native results are ignored here, so cancelling never throws on a device error.
                NativeMethods.waveInStop(handle);
                NativeMethods.waveInReset(handle);
            }

            CancelMonitorLoop();
            await AwaitMonitorTaskAsync(drainTask).ConfigureAwait(false);

            lock (syncRoot)
            {
                localBuffers = buffers;
                localCancellationSource = monitorCancellationSource;

                buffers = null;
                monitorCancellationSource = null;
                monitorTask = null;
                // Recorded PCM is discarded without being read.
                pcmStream?.Dispose();
                pcmStream = null;
                isRecording = false;
                stopRequested = false;
                monitorFailure = null;
                captureStartedUtc = default(DateTime);
                waveInHandle = IntPtr.Zero;
            }

            localCancellationSource?.Dispose();
            CleanupCaptureHandle(handle, localBuffers);
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            try
            {
                // Blocks on CancelAsync; the flag is set only afterwards, so later public calls
                // that check it throw ObjectDisposedException.
                CancelAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // Best effort during disposal.
            }

            disposed = true;
        }

        private async Task MonitorBuffersAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Each pass copies done buffers and requeues them; cancelling the token makes
                // Task.Delay throw TaskCanceledException, which ends the loop quietly.
                while (!cancellationToken.IsCancellationRequested)
                {
                    DrainCompletedBuffers(true);
                    await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (TaskCanceledException)
            {
                // Expected when capture is stopping.
            }
            catch (Exception exception)
            {
                // Any other exception, such as a failed requeue, ends the loop, so further buffers
                // are collected only by the drain in StopAsync.
                lock (syncRoot)
                {
                    monitorFailure = exception;
                }
            }
        }

        private void DrainCompletedBuffers(bool allowRequeue)
        {
            lock (syncRoot)
            {
                // Returns early once Stop or Cancel has cleared the fields, so a late pass of the
                // loop does nothing.
                if (buffers == null || pcmStream == null || waveInHandle == IntPtr.Zero)
                {
                    return;
                }

                foreach (WaveInBuffer buffer in buffers)
                {
                    // ReadHeader returns a copy of the unmanaged header, so changes below take
                    // effect only through WriteHeader.
                    WAVEHDR header = buffer.ReadHeader();
                    if ((header.dwFlags & WHDR_DONE) == 0)
                    {
                        continue;
                    }

                    if (header.dwBytesRecorded > 0)
                    {
                        // Data is the pinned array the driver writes into, and only the
                        // dwBytesRecorded prefix holds new samples.
                        pcmStream.Write(buffer.Data, 0, (int)header.dwBytesRecorded);
                    }

                    // WHDR_DONE is cleared once the data is read, otherwise the next pass (or the
                    // final drain) would reread the same data.
                    header.dwBytesRecorded = 0;
                    header.dwFlags &= ~(uint)WHDR_DONE;
                    buffer.WriteHeader(header);

                    // Requeue only while actively recording, so a stopped device is not handed the
                    // buffer back.
                    if (allowRequeue && isRecording && !stopRequested)
                    {
                        // A failure here is thrown out of the drain; in the monitor loop it is
                        // stored in monitorFailure.
                        ThrowOnMmResult(
                            NativeMethods.waveInAddBuffer(waveInHandle, buffer.HeaderPointer, WaveInBuffer.HeaderSize),
                            VoiceCaptureFailureKind.Unknown,
                            "Failed to requeue a microphone buffer.");
                    }
                }
            }
        }

        private void CancelMonitorLoop()
        {
            CancellationTokenSource localSource;
            lock (syncRoot)
            {
                // The source is read under the lock but cancelled outside it. An
                // ObjectDisposedException from a source that was disposed concurrently is ignored.
                localSource = monitorCancellationSource;
            }

            try
            {
                localSource?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        /// <summary>
        /// Every buffer is disposed even when the handle is zero; unprepare and close results are
        /// not checked.
        /// </summary>
        private static void CleanupCaptureHandle(IntPtr handle, List<WaveInBuffer> buffers)
        {
            if (buffers != null)
            {
                foreach (WaveInBuffer buffer in buffers)
                {
                    if (handle != IntPtr.Zero)
                    {
                        NativeMethods.waveInUnprepareHeader(handle, buffer.HeaderPointer, WaveInBuffer.HeaderSize);
                    }

                    buffer.Dispose();
                }
            }

            if (handle != IntPtr.Zero)
            {
                NativeMethods.waveInClose(handle);
            }
        }

        private static async Task AwaitMonitorTaskAsync(Task task)
        {
            if (task == null)
            {
                return;
            }

            try
            {
                // MonitorBuffersAsync catches its own exceptions, so awaiting mostly just waits
                // for the loop to finish; cancellation is swallowed as well.
                await task.ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
            }
        }

        private static WAVEFORMATEX CreateCaptureFormat()
        {
            // One channel at 16 bits gives a block of 2 bytes, and 16000 × 2 = 32000 average bytes
            // per second.
            short blockAlign = (short)(Channels * (BitsPerSample / 8));
            return new WAVEFORMATEX
            {
                wFormatTag = WAVE_FORMAT_PCM,
                nChannels = Channels,
                nSamplesPerSec = SampleRate,
                nAvgBytesPerSec = checked(SampleRate * blockAlign),
                nBlockAlign = blockAlign,
                wBitsPerSample = BitsPerSample,
                cbSize = 0
            };
        }

        private static void ThrowOnMmResult(int result, VoiceCaptureFailureKind defaultKind, string message)
        {
            if (result == MMSYSERR_NOERROR)
            {
                return;
            }

            VoiceCaptureFailureKind failureKind;
            // BADDEVICEID and NODRIVER map to NoDevice and ALLOCATED maps to StartFailed; every
            // other code keeps the caller's default kind. For example, waveInOpen returning 4
            // becomes StartFailed rather than AccessDenied.
            switch (result)
            {
                case MMSYSERR_BADDEVICEID:
                case MMSYSERR_NODRIVER:
                    failureKind = VoiceCaptureFailureKind.NoDevice;
                    break;
                case MMSYSERR_ALLOCATED:
                    failureKind = VoiceCaptureFailureKind.StartFailed;
                    break;
                case MMSYSERR_ERROR:
                case MMSYSERR_NOMEM:
                case MMSYSERR_NOTSUPPORTED:
                case WAVERR_BADFORMAT:
                    failureKind = defaultKind;
                    break;
                default:
                    failureKind = defaultKind;
                    break;
            }

            throw new VoiceCaptureException(failureKind, message + " " + GetMmErrorText(result));
        }

        private static string GetMmErrorText(int result)
        {
            StringBuilder builder = new StringBuilder(256);
            // The builder's capacity of 256 is passed as the character count; if the lookup fails
            // or returns empty text, the numeric code is reported instead.
            int textResult = NativeMethods.waveInGetErrorText(result, builder, builder.Capacity);
            if (textResult == MMSYSERR_NOERROR && builder.Length > 0)
            {
                return builder.ToString();
            }

            return "winmm error " + result + ".";
        }

        /// <summary>
        /// Sequential layout with fields in native order lets this struct be passed by ref to
        /// waveInOpen as the native format block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct WAVEFORMATEX
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }

        /// <summary>
        /// Lives in unmanaged memory owned by WaveInBuffer; the driver reads and updates it, so its
        /// layout must match the native header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        private static class NativeMethods
        {
            [DllImport("winmm.dll")]
            public static extern uint waveInGetNumDevs();

            [DllImport("winmm.dll", CharSet = CharSet.Auto)]
            public static extern int waveInGetErrorText(int mmrError, StringBuilder pszText, int cchText);

            [DllImport("winmm.dll")]
            public static extern int waveInOpen(out IntPtr phwi, int uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int fdwOpen);

            [DllImport("winmm.dll")]
            public static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);

            [DllImport("winmm.dll")]
            public static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);

            [DllImport("winmm.dll")]
            public static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);

            [DllImport("winmm.dll")]
            public static extern int waveInStart(IntPtr hwi);

            [DllImport("winmm.dll")]
            public static extern int waveInStop(IntPtr hwi);

            [DllImport("winmm.dll")]
            public static extern int waveInReset(IntPtr hwi);

            [DllImport("winmm.dll")]
            public static extern int waveInClose(IntPtr hwi);
        }

        /// <summary>
        /// Owns one pinned sample array plus an unmanaged header pointing at it; both addresses
        /// must stay fixed from prepare until unprepare.
        /// </summary>
        private sealed class WaveInBuffer : IDisposable
        {
            /// <summary>
            /// Passed as the cbwh size argument to every prepare, add and unprepare call.
            /// </summary>
            public static readonly int HeaderSize = Marshal.SizeOf(typeof(WAVEHDR));
            private readonly GCHandle dataHandle;
            private bool disposed;

            public WaveInBuffer(int size)
            {
                Data = new byte[size];
                dataHandle = GCHandle.Alloc(Data, GCHandleType.Pinned);
                // The header is placed in unmanaged memory because the driver keeps its address
                // while the buffer is queued.
                HeaderPointer = Marshal.AllocHGlobal(HeaderSize);

                WAVEHDR header = new WAVEHDR
                {
                    lpData = dataHandle.AddrOfPinnedObject(),
                    dwBufferLength = (uint)Data.Length
                };

                // Only the data pointer and length are set; flags, byte count and links start at
                // zero as waveInPrepareHeader expects.
                WriteHeader(header);
            }

            public byte[] Data { get; }

            public IntPtr HeaderPointer { get; }

            public WAVEHDR ReadHeader()
            {
                return (WAVEHDR)Marshal.PtrToStructure(HeaderPointer, typeof(WAVEHDR));
            }

            public void WriteHeader(WAVEHDR header)
            {
                // fDeleteOld is false because the struct holds only pointers and integers, with
                // nothing managed to release first.
                Marshal.StructureToPtr(header, HeaderPointer, false);
            }

            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }

                if (HeaderPointer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(HeaderPointer);
                }

                if (dataHandle.IsAllocated)
                {
                    // Freeing the handle unpins Data, so this must run only after the driver is
                    // done with the buffer.
                    dataHandle.Free();
                }

                disposed = true;
            }
        }
    }
}
