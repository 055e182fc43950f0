/*
 * Each test builds its own temporary game folder holding the MT1 copy but no cache, runs the
 * example host in a separate process through GameFolder.Run and asserts on its output. The
 * extractor is either the one copied in, deleted, or swapped for a shell script that copies a
 * staged cache or sleeps.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Reminiscence.Tests
{
    /// <summary>
    /// Starts with no valid cache, where the plug-in runs the extractor beside itself.
    /// </summary>
    public class ExtractionTests
    {
        [Fact]
        public void FirstStartExtractsWhileTheLoadingScreenWaitsAndTheNextReadsTheCache()
        {
            using (var folder = new GameFolder(true))
            {
                string first = folder.Run();
                Assert.Contains("Extracting MT1 music into " + folder.Cache + ".", first);
                // The newline inside each expected string makes the two lines adjacent: the label
                // comes right after the loading screen goes up, and the release right before the
                // loading screen ends.
                Assert.Contains("Loading screen is up.\n[screen] Reminiscence is extracting MT1 music.", first);
                Assert.Contains("Music extraction finished. Releasing the loading screen.\nLoading screen is done.", first);
                Assert.Contains("Registered 8 Reminiscence tracks. TLD bundle: True.", first);
                Assert.Contains("[screen] Reminiscence Activated!", first);

                string next = folder.Run();
                // The second run on the same folder finds the cache the first one wrote, and the
                // case-sensitive check allows no "Extracting" line.
                Assert.DoesNotContain("Extract", next);
                Assert.Contains("Registered 8 Reminiscence tracks. TLD bundle: True.", next);
            }
        }

        [Fact]
        public void MissingExtractorLeavesTheCacheMissing()
        {
            using (var folder = new GameFolder(true))
            {
                File.Delete(Path.Combine(folder.Plugins, "ReminiscenceExtract.exe"));
                string output = folder.Run();
                Assert.Contains("[Error  :Reminiscence] Music cache is missing at " + folder.Cache + ".", output);
                Assert.Contains("[screen] Reminiscence could not load MT1 music.", output);
            }
        }

        [Fact]
        public void FailedExtractionIsReportedAndWhatItLeftIsStillTried()
        {
            using (var folder = new GameFolder(true))
            {
                string staged = Directory.CreateDirectory(Path.Combine(folder.Root, "staged")).FullName;
                GameFolder.WriteCache(staged, "BattleMusic_Fel boss base");
                // The script copies the staged one-piece cache into its fourth argument and then
                // exits 3, so the run must report that code and still register the piece it left.
                folder.ReplaceExtractor("cp -r \"" + staged + "/.\" \"$4\"\nexit 3");
                string output = folder.Run();
                Assert.Contains("[Error  :Reminiscence] Music extraction failed (3).", output);
                Assert.Contains("Registered 1 Reminiscence tracks.", output);
            }
        }

        [Fact]
        public void QuittingDuringExtractionEndsTheExtractor()
        {
            using (var folder = new GameFolder(true))
            {
                string pidFile = Path.Combine(folder.Root, "extractor.pid");
                // exec makes sleep take over the shell's PID written to the file, so that PID is
                // the process that must be ended.
                folder.ReplaceExtractor("echo $$ > \"" + pidFile + "\"\nexec sleep 30");
                var clock = Stopwatch.StartNew();
                folder.Run("--quit-while-loading");
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
                string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";
                // Under /proc the process must be gone or in state Z, ended but not yet reaped,
                // and the run above must also finish within 20 seconds.
                Assert.True(!File.Exists(stat) || File.ReadAllText(stat).Contains(") Z "));
            }
        }
    }
}
