// Stand-in for the MT1 music extractor. The real one reads MT1's packed game assets; this one reads
// the stand-in install's music, kept as 16-bit PCM WAV layers named MonsterTrain_Data/Music/
// <musicId>.<layer>.wav, and writes the cache that the plug-in reads: a copy of each layer and
// manifest.json. A piece with a "high" layer is a field piece, any other a boss piece.
// Usage: ReminiscenceExtract.exe --mt1 <folder> --out <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Reminiscence;

internal static class Program
{
    private static int Main(string[] args)
    {
        string mt1 = null;
        string output = null;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--mt1")
            {
                mt1 = args[i + 1];
            }
            else if (args[i] == "--out")
            {
                output = args[i + 1];
            }
        }

        if (mt1 == null || output == null || args.Length != 4)
        {
            Console.Error.WriteLine("Usage: ReminiscenceExtract.exe --mt1 <folder> --out <folder>");
            return 2;
        }

        string music = Path.Combine(mt1, "MonsterTrain_Data", "Music");
        if (!Directory.Exists(music))
        {
            Console.Error.WriteLine("Cannot read MT1 music: " + music + " does not exist.");
            return 3;
        }

        bool tld = TldInstall.Present(mt1);
        Directory.CreateDirectory(output);
        var pieces = new List<string>();
        var musicIds = Directory.GetFiles(music, "*.wav").Select(file => Path.GetFileName(file).Split('.')[0]).Distinct().OrderBy(id => id, StringComparer.Ordinal);
        foreach (string musicId in musicIds)
        {
            if (musicId == "BattleMusic_TLD" && !tld)
            {
                continue;
            }

            var layers = new List<string>();
            foreach (string layer in new[] { "base", "high" })
            {
                string source = Path.Combine(music, musicId + "." + layer + ".wav");
                if (!File.Exists(source))
                {
                    continue;
                }

                string file = musicId + "." + layer + ".wav";
                int channels;
                int rate;
                byte[] data;
                if (!ReadPcm16(source, out channels, out rate, out data))
                {
                    Console.Error.WriteLine("Cannot read MT1 music: " + source + " is not 16-bit PCM WAV.");
                    return 3;
                }

                File.Copy(source, Path.Combine(output, file), true);
                layers.Add(string.Format("{{\"id\": {0}, \"file\": {1}, \"sampleRate\": {2}, \"channels\": {3}, \"samples\": {4}}}",
                    Quote(layer), Quote(file), rate, channels, data.Length / 2 / channels));
            }

            string role = layers.Count > 1 ? "field" : "boss";
            pieces.Add(string.Format("{{\"id\": {0}, \"musicId\": {0}, \"trackId\": {1}, \"role\": {2}, \"name\": {3}, \"layers\": [{4}]}}",
                Quote(musicId), Quote("Reminiscence/" + musicId), Quote(role), Quote(musicId.Replace("BattleMusic_", "")), string.Join(", ", layers)));
        }

        File.WriteAllText(Path.Combine(output, "manifest.json"),
            "{\"version\": 3, \"tld\": " + (tld ? "true" : "false") + ", \"pieces\": [\n" + string.Join(",\n", pieces) + "\n]}\n");
        Console.WriteLine(string.Format("Extracted {0} pieces into {1}.", pieces.Count, output));
        return 0;
    }

    /// <summary>
    /// The format and data chunks of a RIFF/WAVE file; false when it is not 16-bit PCM.
    /// </summary>
    private static bool ReadPcm16(string path, out int channels, out int rate, out byte[] data)
    {
        byte[] bytes = File.ReadAllBytes(path);
        channels = 0;
        rate = 0;
        data = null;
        if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
        {
            return false;
        }

        for (int at = 12; at + 8 <= bytes.Length; at += 8 + BitConverter.ToInt32(bytes, at + 4) + (BitConverter.ToInt32(bytes, at + 4) & 1))
        {
            string chunk = Encoding.ASCII.GetString(bytes, at, 4);
            int size = Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8);
            if (chunk == "fmt " && size >= 16)
            {
                bool pcm16 = BitConverter.ToInt16(bytes, at + 8) == 1 && BitConverter.ToInt16(bytes, at + 22) == 16;
                channels = pcm16 ? BitConverter.ToInt16(bytes, at + 10) : 0;
                rate = BitConverter.ToInt32(bytes, at + 12);
            }
            else if (chunk == "data" && channels > 0)
            {
                data = new byte[size - size % (2 * channels)];
                Array.Copy(bytes, at + 8, data, 0, data.Length);
                return true;
            }
        }

        return false;
    }

    private static string Quote(string value)
    {
        return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
