/*
 * Converts an in-memory WAV voice message into a 64 kbps MP3 file using NAudio's Media Foundation
 * encoder. TryConvertWaveToMp3 signals failure by returning false plus a message instead of
 * throwing. On an exception it logs a warning and removes any partial output through
 * TryDeleteFile, which only logs its own errors.
 */
using System;
using System.IO;
using NAudio.MediaFoundation;
using NAudio.Wave;
using API = Skipper.Agent.AddIn.Utils.API;

namespace Skipper.Agent.AddIn.Audio {
    internal sealed class MediaFoundationMp3VoiceMessageConverter {
        private const int Mp3BitRateBitsPerSecond = 64000;

        public bool TryConvertWaveToMp3(byte[] wavBytes, string outputPath, out string failureMessage) {
            failureMessage = null;
            // Null or empty bytes and blank paths fail before any stream or Media Foundation work
            // starts.
            if (wavBytes is not {Length: > 0} || string.IsNullOrWhiteSpace(outputPath)) {
                failureMessage = "Missing WAV input or MP3 output path.";
                return false;
            }

            try {
                using var wavStream = new MemoryStream(wavBytes, false);
                using var wavReader = new WaveFileReader(wavStream);

                MediaFoundationApi.Startup();

                // Shutdown in finally pairs with Startup even when encoding throws; an invalid WAV
                // header throws earlier, before Startup.
                try {
                    MediaFoundationEncoder.EncodeToMp3(wavReader, outputPath, Mp3BitRateBitsPerSecond);
                }
                finally {
                    MediaFoundationApi.Shutdown();
                }

                // A missing or zero-length output returns false while failureMessage stays null.
                return File.Exists(outputPath) && new FileInfo(outputPath).Length > 0;
            }
            catch (Exception ex) {
                failureMessage = ex.Message;
                API.Logger?.Warn(ex, "MP3 voice-message conversion failed.");
                TryDeleteFile(outputPath);
                return false;
            }
        }

        private static void TryDeleteFile(string path) {
            try {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) {
                    File.Delete(path);
                }
            }
            catch (Exception ex) {
                API.Logger?.Warn(ex, "Failed to delete incomplete MP3 voice-message temp file.");
            }
        }
    }
}
