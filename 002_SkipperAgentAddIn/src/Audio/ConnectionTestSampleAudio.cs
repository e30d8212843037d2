/*
 * Exposes a WAV connection-test sample and its MIME type; the bytes are loaded once, at class
 * initialization, through ResourceUtils.
 */
using API = Skipper.Agent.AddIn.Utils.API;
using ResourceUtils = Skipper.Agent.AddIn.Utils.ResourceUtils;

namespace Skipper.Agent.AddIn.Audio {
    internal static class ConnectionTestSampleAudio {
        public const string MimeType = "audio/wav";

        public static readonly byte[] Bytes = ResourceUtils.LoadBytesFromResource("connection-test.wav");
    }
}
