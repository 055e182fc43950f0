/*
 * Turns a RIFF/WAVE file into an audio clip: it checks the header, walks the chunks, takes
 * channels and rate from fmt, and at the first data chunk scales each 16-bit sample to a float for
 * the clip. Every failure, such as a wrong format, data before fmt or a file that ends early, is
 * an exception caught in one place, logged through Plugin.LogSource and turned into null, so
 * Plugin.Awake must have run first.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace Reminiscence
{
    /// <summary>
    /// Reads the extractor's RIFF/WAVE files, 16-bit PCM, into audio clips.
    /// </summary>
    internal static class WavPcm
    {
        /// <summary>
        /// Returns null, after logging why, when the file is not 16-bit PCM WAV or cannot be read.
        /// </summary>
        public static AudioClip ToClip(string path, string clipName)
        {
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(path)))
                {
                    if (Tag(reader) != "RIFF" || reader.ReadInt32() < 4 || Tag(reader) != "WAVE")
                    {
                        throw new InvalidDataException("it is not a WAV file");
                    }

                    int channels = 0;
                    int rate = 0;
                    while (true)
                    {
                        string chunk = Tag(reader);
                        int size = reader.ReadInt32();
                        if (chunk == "fmt ")
                        {
                            short format = reader.ReadInt16();
                            channels = reader.ReadInt16();
                            rate = reader.ReadInt32();
                            // Skips the byte rate and block align, so the next read is the bits
                            // per sample.
                            reader.ReadBytes(6);
                            if (format != 1 || reader.ReadInt16() != 16 || channels < 1)
                            {
                                throw new InvalidDataException("it is not 16-bit PCM");
                            }

                            // Skips any fmt bytes past the 16 read; a fmt chunk under 16 bytes
                            // gives a negative count, which ReadBytes rejects, so the file is
                            // refused.
                            reader.ReadBytes(size - 16);
                        }
                        else if (chunk == "data")
                        {
                            if (channels == 0)
                            {
                                throw new InvalidDataException("its data comes before its format");
                            }

                            // ReadBytes returns fewer bytes when the file is short, so the length
                            // below comes from bytes, not size.
                            byte[] bytes = reader.ReadBytes(size);
                            // A trailing partial frame is dropped: 10 bytes in 2 channels give 10
                            // / 2 / 2 = 2 frames, 4 samples.
                            int frames = bytes.Length / 2 / channels;
                            var samples = new float[frames * channels];
                            for (int i = 0; i < samples.Length; i++)
                            {
                                // Dividing by 32768 maps -32768 to -1 and 32767 to just under 1.
                                samples[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;
                            }

                            AudioClip clip = AudioClip.Create(clipName, frames, channels, rate, false);
                            clip.SetData(samples, 0);
                            return clip;
                        }
                        else
                        {
                            // Chunks are padded to an even size.
                            reader.ReadBytes(size + (size & 1));
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Plugin.LogSource.LogError("Could not read music file " + path + ": " + exception.Message + ".");
                return null;
            }
        }

        private static string Tag(BinaryReader reader)
        {
            return Encoding.ASCII.GetString(reader.ReadBytes(4));
        }
    }
}
