/*
 * The plug-in's MT1 lookup, manifest reader and WAV reader are called directly inside the test
 * process, each on a temporary folder, with the process-wide values they read set by the tests
 * themselves.
 */
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Reminiscence.Tests
{
    /// <summary>
    /// The rules the music install rests on, in process: the MT1 lookup, the cache manifest and WAV reading.
    /// </summary>
    public class RulesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own empty folder and
        /// Dispose removes it.
        /// </summary>
        private readonly string _root = Directory.CreateTempSubdirectory("reminiscence-rules").FullName;

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private string Install(string name)
        {
            string folder = Directory.CreateDirectory(Path.Combine(_root, name)).FullName;
            // The empty file is all that tells the install folders here apart from notInstall,
            // which Resolve rejects.
            File.WriteAllText(Path.Combine(folder, "MonsterTrain.exe"), "");
            return folder;
        }

        [Fact]
        public void Mt1LookupTakesSettingThenEnvironmentThenFolderBesideTheGame()
        {
            string configured = Install("configured");
            string fromEnv = Install("env");
            string beside = Install("Monster Train");
            string notInstall = Directory.CreateDirectory(Path.Combine(_root, "empty")).FullName;
            // With dataPath at _root/MT2/MT2_Data the game folder is _root/MT2, so beside, made
            // above, is its sibling.
            Application.dataPath = Path.Combine(_root, "MT2", "MT2_Data");
            try
            {
                Environment.SetEnvironmentVariable("MT1_ROOT", fromEnv);
                // The setting wins over MT1_ROOT when it is an install, a setting that is not one
                // falls back to the variable, with neither the folder beside the game is taken,
                // and once that is gone the result is null.
                Assert.Equal(configured, Mt1Install.Resolve(configured));
                Assert.Equal(fromEnv, Mt1Install.Resolve(notInstall));
                Environment.SetEnvironmentVariable("MT1_ROOT", null);
                Assert.Equal(beside, Mt1Install.Resolve(""));
                Directory.Delete(beside, true);
                Assert.Null(Mt1Install.Resolve(notInstall));
            }
            finally
            {
                // Both values are process-wide, so they are reset even when an assertion fails.
                Environment.SetEnvironmentVariable("MT1_ROOT", null);
                Application.dataPath = null;
            }
        }

        [Fact]
        public void CacheIsAbsentWithoutManifestOrWithAnotherVersion()
        {
            Assert.Null(MusicCache.Load(_root));
            File.WriteAllText(Path.Combine(_root, "manifest.json"), "{\"version\": 2, \"pieces\": []}");
            // A missing manifest and a version other than 3 both give null rather than an
            // exception.
            Assert.Null(MusicCache.Load(_root));
        }

        [Fact]
        public void CacheSkipsUnknownKeysAndAppendsRepeatedArrays()
        {
            // The unknown "extra" value, with its nested number, boolean and null, must be
            // skipped, while the repeated "layers" and "pieces" keys append to the array already
            // read, giving two pieces and layers base then high.
            File.WriteAllText(Path.Combine(_root, "manifest.json"),
                "{\"version\": 3, \"extra\": {\"a\": [1, true, null]}, \"tld\": true,"
                + " \"pieces\": [{\"trackId\": \"Reminiscence/A\", \"layers\": [{\"id\": \"base\"}], \"layers\": [{\"id\": \"high\", \"samples\": 4}]}],"
                + " \"pieces\": [{\"name\": \"B\\u00e9\", \"highTransitionSeconds\": 0.5}]}");
            MusicManifest manifest = MusicCache.Load(_root);
            Assert.True(manifest.tld);
            Assert.Equal(2, manifest.pieces.Length);
            Assert.Equal(new[] { "base", "high" }, Array.ConvertAll(manifest.pieces[0].layers, layer => layer.id));
            Assert.Equal(4, manifest.pieces[0].layers[1].samples);
            Assert.Equal("B\u00e9", manifest.pieces[1].name);
            Assert.Equal(0.5f, manifest.pieces[1].highTransitionSeconds);
        }

        [Theory]
        [InlineData("{\"version\": 3, \"pieces\": [")]
        [InlineData("{\"version\": 3, \"tld\": yes}")]
        [InlineData("{\"version\": \"3\"}")]
        public void MalformedManifestThrows(string json)
        {
            File.WriteAllText(Path.Combine(_root, "manifest.json"), json);
            // A truncated array, a bare word in place of a boolean and a quoted version all throw,
            // whatever the exception type.
            Assert.ThrowsAny<Exception>(() => MusicCache.Load(_root));
        }

        [Fact]
        public void StereoWavGivesItsSamples()
        {
            string path = Path.Combine(_root, "stereo.wav");
            // Four interleaved 16-bit samples over two channels make two frames, and dividing each
            // by 32768 gives 0.5, -1, 0 and 0.25 in the order written.
            Wav.Write(path, 2, 22050, 16384, -32768, 0, 8192);
            AudioClip clip = WavPcm.ToClip(path, "Reminiscence/Test.base");
            var samples = new float[4];
            Assert.True(clip.GetData(samples, 0));
            Assert.Equal(new[] { 0.5f, -1f, 0f, 0.25f }, samples);
            Assert.Equal(2, clip.samples);
            Assert.Equal(2, clip.channels);
            Assert.Equal(22050, clip.frequency);
            Assert.Equal("Reminiscence/Test.base", clip.name);
        }

        [Fact]
        public void FileThatIsNotWavGivesNull()
        {
            Plugin.LogSource = new ManualLogSource("Tests");
            string path = Path.Combine(_root, "text.wav");
            File.WriteAllText(path, "not a wave file at all");
            Assert.Null(WavPcm.ToClip(path, "Reminiscence/Test.base"));
        }
    }
}
