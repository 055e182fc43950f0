using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Reminiscence.Tests
{
    /// <summary>
    /// A game folder of its own, laid out as the example lays out its own: MT2 with the plug-in and
    /// the extractor in BepInEx/plugins, and beside it, when asked, a copy of the stand-in MT1
    /// install. Run starts the example host on it as a fresh session.
    /// </summary>
    internal sealed class GameFolder : IDisposable
    {
        public static readonly string ExampleDir = typeof(GameFolder).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(attribute => attribute.Key == "ExampleDir").Value;

        public readonly string Root = Directory.CreateTempSubdirectory("reminiscence game ").FullName;

        public GameFolder(bool withMt1)
        {
            Directory.CreateDirectory(Plugins);
            foreach (string file in Directory.GetFiles(Path.Combine(ExampleDir, "MT2", "BepInEx", "plugins")))
            {
                File.Copy(file, Path.Combine(Plugins, Path.GetFileName(file)));
            }

            if (withMt1)
            {
                CopyMt1(Mt1);
            }
        }

        public string Game => Path.Combine(Root, "MT2");
        public string Plugins => Path.Combine(Game, "BepInEx", "plugins");
        public string Cache => Path.Combine(Plugins, "reminiscence-music");
        public string Mt1 => Path.Combine(Root, "Monster Train");

        private void CopyMt1(string to)
        {
            string from = Path.Combine(ExampleDir, "Monster Train");
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }

        public void WriteConfig(string text)
        {
            Directory.CreateDirectory(Path.Combine(Game, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(Game, "BepInEx", "config", "Reminiscence.cfg"), text);
        }

        /// <summary>
        /// Writes a version 3 cache into folder. Each piece is "musicId role layer...", and each
        /// layer gets a short mono file.
        /// </summary>
        public static void WriteCache(string folder, params string[] pieces)
        {
            var json = new List<string>();
            foreach (string[] parts in pieces.Select(piece => piece.Split(' ')))
            {
                var layers = parts.Skip(2).Select(layer =>
                {
                    string file = parts[0] + "." + layer + ".wav";
                    Wav.Write(Path.Combine(folder, file), 1, 8000, 0, 1000, -1000, 0);
                    return "{\"id\": \"" + layer + "\", \"file\": \"" + file + "\"}";
                });
                json.Add("{\"musicId\": \"" + parts[0] + "\", \"trackId\": \"Reminiscence/" + parts[0] + "\", \"role\": \"" + parts[1] + "\", \"layers\": [" + string.Join(", ", layers) + "]}");
            }

            File.WriteAllText(Path.Combine(folder, "manifest.json"), "{\"version\": 3, \"pieces\": [" + string.Join(", ", json) + "]}");
        }

        /// <summary>
        /// Puts a shell script in the extractor's place.
        /// </summary>
        public void ReplaceExtractor(string script)
        {
            string path = Path.Combine(Plugins, "ReminiscenceExtract.exe");
            File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public string Run(params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(ExampleDir, "Example.dll"));
            start.ArgumentList.Add("--game");
            start.ArgumentList.Add(Game);
            args.ToList().ForEach(start.ArgumentList.Add);
            start.Environment.Remove("MT1_ROOT");
            using (Process process = Process.Start(start))
            {
                var errors = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
                return output + errors.Result;
            }
        }

        /// <summary>
        /// What played in each battle that asked for the track.
        /// </summary>
        public static List<string> Played(string output, string asked)
        {
            string[] lines = output.Split('\n');
            return Enumerable.Range(0, lines.Length - 1).Where(i => lines[i].Trim() == "Battle: " + asked + ".").Select(i => lines[i + 1].Trim()).ToList();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
