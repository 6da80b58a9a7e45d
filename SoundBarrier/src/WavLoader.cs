/*
 * Turns a WAV file on disk into interleaved float samples of about -1..1, handing back the channel
 * count and sample rate as out parameters. Load reads the whole file, walks the RIFF chunks from
 * byte 12, takes the format fields from "fmt " and stops at the first "data" chunk. It then checks
 * the format and converts each sample according to its byte width. Any file it can't read as 8 to
 * 32-bit integer PCM or 32-bit float throws InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace SoundBarrier
{
    /// <summary>Reads an integer PCM or 32-bit float WAV into interleaved float samples.</summary>
    internal static class WavLoader
    {
        public static float[] Load(string path, out int channels, out int rate)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (bytes.Length < 12 || Ascii(bytes, 0) != "RIFF" || Ascii(bytes, 8) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");

            int format = 0, bits = 0, dataOffset = -1, dataSize = 0;
            channels = 0;
            rate = 0;

            int offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                string id = Ascii(bytes, offset);
                int size = BitConverter.ToInt32(bytes, offset + 4);
                int body = offset + 8;
                // A size that reads as negative ends the walk early, and the check after the loop
                // then reports the missing chunk.
                if (size < 0 || body > bytes.Length) break;

                if (id == "fmt " && size >= 16 && body + 16 <= bytes.Length)
                {
                    format = BitConverter.ToUInt16(bytes, body);
                    channels = BitConverter.ToUInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToUInt16(bytes, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format code at the start of its
                    // subformat field, 24 bytes into the chunk.
                    if (format == 0xFFFE && size >= 26 && body + 26 <= bytes.Length)
                        format = BitConverter.ToUInt16(bytes, body + 24);
                }
                else if (id == "data")
                {
                    dataOffset = body;
                    // Clamped to the bytes actually present, so a truncated file gives fewer
                    // samples instead of failing.
                    dataSize = Math.Min(size, bytes.Length - body);
                    break;
                }

                // Chunk bodies are padded to an even length, so a chunk of size 5 puts the next
                // header at body + 6.
                offset = body + size + (size & 1);
            }

            if (dataOffset < 0 || channels <= 0 || rate <= 0)
                throw new InvalidDataException("missing fmt or data chunk");

            int bytesPerSample = bits / 8;
            bool floats = format == 3;
            if (!(format == 1 || floats) || bytesPerSample < 1 || bytesPerSample > 4 || (floats && bytesPerSample != 4))
                throw new InvalidDataException(string.Format("unsupported WAV format {0}, {1}-bit", format, bits));

            // Rounds down to whole frames: 10 bytes of 16-bit stereo is 2 frames, giving 4
            // samples.
            float[] result = new float[(dataSize / (bytesPerSample * channels)) * channels];
            for (int i = 0, p = dataOffset; i < result.Length; i++, p += bytesPerSample)
            {
                switch (bytesPerSample)
                {
                    // 8-bit samples are unsigned around 128, so 0 maps to -1 and 255 to about
                    // 0.992.
                    case 1: result[i] = (bytes[p] - 128) / 128f; break;
                    case 2: result[i] = BitConverter.ToInt16(bytes, p) / 32768f; break;
                    // Little-endian 24-bit; casting the top byte to sbyte carries the sign into
                    // the result.
                    case 3: result[i] = (bytes[p] | (bytes[p + 1] << 8) | ((sbyte)bytes[p + 2] << 16)) / 8388608f; break;
                    default:
                        result[i] = floats
                            ? BitConverter.ToSingle(bytes, p)
                            : BitConverter.ToInt32(bytes, p) / 2147483648f;
                        break;
                }
            }
            return result;
        }

        private static string Ascii(byte[] bytes, int offset)
        {
            return Encoding.ASCII.GetString(bytes, offset, 4);
        }
    }
}
