/*
 * Wraps raw PCM sample bytes in a canonical 44-byte RIFF/WAVE header so the result is a complete
 * .wav file; BinaryWriter writes every number little-endian, as the format requires.
 */
using System;
using System.IO;
using System.Text;

namespace Skipper.Agent.Core
{
    public static class WaveFileEncoder
    {
        public static byte[] EncodePcm(int sampleRate, short channels, short bitsPerSample, byte[] pcmBytes)
        {
            if (sampleRate <= 0)
            {
                throw new ArgumentOutOfRangeException("sampleRate");
            }
            if (channels <= 0)
            {
                throw new ArgumentOutOfRangeException("channels");
            }
            // Only whole-byte sample sizes are accepted, since blockAlign is derived by dividing
            // by 8.
            if (bitsPerSample <= 0 || bitsPerSample % 8 != 0)
            {
                throw new ArgumentOutOfRangeException("bitsPerSample");
            }

            // Null data yields a header-only 44-byte file with a zero-length data chunk.
            byte[] safePcmBytes = pcmBytes ?? new byte[0];
            // Example: 16000 Hz mono 16-bit gives blockAlign 2 and byteRate 32000; checked makes
            // oversized values throw OverflowException instead of wrapping.
            short blockAlign = checked((short)(channels * (bitsPerSample / 8)));
            int byteRate = checked(sampleRate * blockAlign);
            // The RIFF size counts everything after its own field: 36 header bytes plus the data,
            // so 1000 PCM bytes give 1036 and a 1044-byte file.
            int riffChunkSize = checked(36 + safePcmBytes.Length);

            using (MemoryStream stream = new MemoryStream(44 + safePcmBytes.Length))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(riffChunkSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                // 16 is the fmt chunk length, and the 1 written next is the uncompressed PCM
                // format tag.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write(channels);
                writer.Write(sampleRate);
                writer.Write(byteRate);
                writer.Write(blockAlign);
                writer.Write(bitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(safePcmBytes.Length);
                writer.Write(safePcmBytes);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
