/*
 * Writes a PCM WAV with a 44-byte header: the RIFF header, a 16-byte fmt chunk, then one data
 * chunk with the samples interleaved as given, little-endian through BinaryWriter.
 */
using System.IO;
using System.Text;

namespace Reminiscence.Tests
{
    /// <summary>
    /// Writes small 16-bit PCM WAV files for the tests.
    /// </summary>
    internal static class Wav
    {
        public static void Write(string path, int channels, int rate, params short[] samples)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // 36 counts "WAVE", the fmt chunk with its 8-byte header and the data chunk
                // header, so with 4 samples the data is 8 bytes and this field is 44.
                writer.Write(36 + samples.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)channels);
                writer.Write(rate);
                writer.Write(rate * channels * 2);
                writer.Write((short)(channels * 2));
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                foreach (short sample in samples)
                {
                    writer.Write(sample);
                }
            }
        }
    }
}
