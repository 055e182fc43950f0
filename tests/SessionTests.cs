/*
 * CachedSession is a class fixture: xUnit builds it once for all SessionTests, writes a six-piece
 * cache beside the MT1 copy and runs the example host a single time, so every fact there reads the
 * same output. SessionBranchTests instead make and run a folder per test, for no MT1, broken
 * pieces, no usable piece and the boss swap turned off.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Reminiscence.Tests
{
    /// <summary>
    /// One session of the example host on a valid cache: five boss pieces, no TLD piece, and one
    /// field piece.
    /// </summary>
    public sealed class CachedSession : IDisposable
    {
        private readonly GameFolder _folder = new GameFolder(true);

        public CachedSession()
        {
            // Each string is "musicId role layers", and only BattleMusic_Wilds is a field piece
            // with a high layer.
            GameFolder.WriteCache(Directory.CreateDirectory(_folder.Cache).FullName,
                "BattleMusic_Daedalus boss base", "BattleMusic_Talos boss base", "BattleMusic_Fel boss base",
                "BattleMusic_Archus boss base", "BattleMusic_Seraph boss base", "BattleMusic_Wilds field base high");
            Output = _folder.Run();
        }

        public string Output { get; }

        public void Dispose()
        {
            _folder.Dispose();
        }
    }

    public class SessionTests : IClassFixture<CachedSession>
    {
        private static readonly string[] Bosses = { "BattleMusic_Arkios", "BattleMusic_Fleshweaver", "BattleMusic_Cael", "BattleMusic_HallowStryx", "BattleMusic_Seraph" };
        private readonly string _output;

        public SessionTests(CachedSession session)
        {
            _output = session.Output;
        }

        [Fact]
        public void ValidCacheRegistersEveryPieceWithoutExtracting()
        {
            Assert.DoesNotContain("Extracting", _output);
            // WriteCache gives pieces no name, so the logged name is empty and two spaces stand
            // before "as".
            Assert.Contains("Registered  as Reminiscence/BattleMusic_Wilds.", _output);
            // TLD bundle: True comes from the MT1 copy holding the bundle, which a branch test
            // below deletes to get False.
            Assert.Contains("Registered 6 Reminiscence tracks. TLD bundle: True.", _output);
            Assert.Contains("[screen] Reminiscence Activated!", _output);
        }

        [Fact]
        public void TrackArrayGrowsWithTheOldTracksAtTheirIndexes()
        {
            // The nine existing definitions keep their places and the six pieces follow in
            // manifest order, and the trailing newline allows nothing after them.
            Assert.Contains("Music definitions: MainMenu, BattleMusic_Frontier, BattleMusic_Clockwork, BattleMusic_Arkios, BattleMusic_Fleshweaver, BattleMusic_Cael, BattleMusic_HallowStryx, BattleMusic_Seraph, BattleMusic_Titans, "
                + "Reminiscence/BattleMusic_Daedalus, Reminiscence/BattleMusic_Talos, Reminiscence/BattleMusic_Fel, Reminiscence/BattleMusic_Archus, Reminiscence/BattleMusic_Seraph, Reminiscence/BattleMusic_Wilds\n", _output);
        }

        [Fact]
        public void BossAndFieldEntriesLandInTheirLists()
        {
            string[] lines = _output.Split('\n');
            string Line(string start) => lines.Single(line => line.StartsWith(start));
            // Boss pieces are appended after BattleMusic_Titans in the boss list, and the field
            // piece after BattleMusic_Clockwork in both the battle list and the random bucket,
            // each entry written as key = value.
            Assert.EndsWith("BattleMusic_Titans, Reminiscence/BattleMusic_Daedalus = Reminiscence/BattleMusic_Daedalus, Reminiscence/BattleMusic_Talos = Reminiscence/BattleMusic_Talos, "
                + "Reminiscence/BattleMusic_Fel = Reminiscence/BattleMusic_Fel, Reminiscence/BattleMusic_Archus = Reminiscence/BattleMusic_Archus, Reminiscence/BattleMusic_Seraph = Reminiscence/BattleMusic_Seraph", Line("Boss list: "));
            Assert.EndsWith("BattleMusic_Clockwork, Reminiscence/BattleMusic_Wilds = Reminiscence/BattleMusic_Wilds", Line("Battle list: "));
            Assert.EndsWith("BattleMusic_Clockwork, Reminiscence/BattleMusic_Wilds = Reminiscence/BattleMusic_Wilds", Line("Random bucket: "));
        }

        [Fact]
        public void RegisteredTracksPlayWithTheirLayers()
        {
            // Played takes the line after each "Battle: X." line, each layer clip is named
            // trackId.layer, and Single means each track was asked for in exactly one battle.
            Assert.Equal("Now playing Reminiscence/BattleMusic_Wilds (Reminiscence/BattleMusic_Wilds.base, Reminiscence/BattleMusic_Wilds.high).", GameFolder.Played(_output, "Reminiscence/BattleMusic_Wilds").Single());
            Assert.Equal("Now playing Reminiscence/BattleMusic_Talos (Reminiscence/BattleMusic_Talos.base).", GameFolder.Played(_output, "Reminiscence/BattleMusic_Talos").Single());
        }

        [Fact]
        public void BossThemeSwapsOnAboutHalfItsBattlesOnlyToARegisteredAlternate()
        {
            var played = Bosses.SelectMany(boss => GameFolder.Played(_output, boss)).ToList();
            // The range needs at least one swapped and one unswapped battle across the five boss
            // themes, so it fails if every battle or none swaps, and BattleMusic_Titans must
            // always play itself.
            int swapped = played.Count(line => line.StartsWith("Now playing Reminiscence/"));
            Assert.InRange(swapped, 1, played.Count - 1);
            Assert.All(GameFolder.Played(_output, "BattleMusic_Titans"), line => Assert.StartsWith("Now playing BattleMusic_Titans ", line));
        }

        [Fact]
        public void RestartBattleReturnsTheMixerToBaseAtTheHighTransitionTime()
        {
            // Restarting replays BattleMusic_Frontier with both layers and the very next line
            // moves the mixer to Base over 2.5 seconds, and the session has exactly one mixer
            // line.
            Assert.Contains("Restart battle: BattleMusic_Frontier.\nNow playing BattleMusic_Frontier (BattleMusic_Frontier.base, BattleMusic_Frontier.high).\nMixer BattleMusicMixer moves to snapshot Base over 2.5 seconds.", _output);
            Assert.Single(_output.Split('\n'), line => line.StartsWith("Mixer "));
        }

        [Fact]
        public void UnloadingKeepsOnlyThePluginsClips()
        {
            string[] lines = _output.Split('\n');
            // The kept list holds every layer clip of the six pieces, seven in manifest order, and
            // no Reminiscence clip may appear among those unloaded.
            Assert.Equal("Clips kept loaded: Reminiscence/BattleMusic_Daedalus.base, Reminiscence/BattleMusic_Talos.base, Reminiscence/BattleMusic_Fel.base, Reminiscence/BattleMusic_Archus.base, "
                + "Reminiscence/BattleMusic_Seraph.base, Reminiscence/BattleMusic_Wilds.base, Reminiscence/BattleMusic_Wilds.high", lines.Single(line => line.StartsWith("Clips kept")));
            Assert.DoesNotContain("Reminiscence/", lines.Single(line => line.StartsWith("Clips unloaded: ")));
        }
    }

    /// <summary>
    /// Sessions of their own for the branches of the install and the boss swap.
    /// </summary>
    public class SessionBranchTests
    {
        [Fact]
        public void NoMt1AnywhereIsLoggedAndShownOnTheMenu()
        {
            // Without the MT1 copy, with Run removing MT1_ROOT from the host's environment and no
            // config written, no install can be found, and the menu label follows the menu line
            // directly.
            using (var folder = new GameFolder(false))
            {
                string output = folder.Run();
                Assert.Contains("[Error  :Reminiscence] MT1 not found. Set MT1 InstallPath in the Reminiscence config and restart.", output);
                Assert.Contains("Main menu is up.\n[screen] Cannot find MT1 installation.", output);
            }
        }

        [Fact]
        public void PieceWithMissingFileHighLayerOrTldBundleIsSkippedAndTheRestRegister()
        {
            using (var folder = new GameFolder(true))
            {
                // Every piece but BattleMusic_Talos fails differently: Daedalus loses its base
                // file, Wilds is a field piece with no high layer, and BattleMusic_TLD loses the
                // bundle deleted here, so one track registers and the menu still shows activation.
                File.Delete(Path.Combine(folder.Mt1, TldInstall.BundlePath));
                GameFolder.WriteCache(Directory.CreateDirectory(folder.Cache).FullName,
                    "BattleMusic_Daedalus boss base", "BattleMusic_Wilds field base", "BattleMusic_TLD boss base", "BattleMusic_Talos boss base");
                File.Delete(Path.Combine(folder.Cache, "BattleMusic_Daedalus.base.wav"));
                string output = folder.Run();
                Assert.Contains("Missing music file " + Path.Combine(folder.Cache, "BattleMusic_Daedalus.base.wav") + ".", output);
                Assert.Contains("Reminiscence/BattleMusic_Wilds is missing its high layer or the High mixer snapshot.", output);
                Assert.Contains("The Last Divinity bundle is absent. BattleMusic_TLD stays out.", output);
                Assert.Contains("Registered 1 Reminiscence tracks. TLD bundle: False.", output);
                Assert.Contains("[screen] Reminiscence Activated!", output);
            }
        }

        [Fact]
        public void NoPieceRegisteredShowsThatMusicCouldNotLoad()
        {
            using (var folder = new GameFolder(true))
            {
                // The only piece has a high layer but no base, so nothing registers and the menu
                // shows the failure.
                GameFolder.WriteCache(Directory.CreateDirectory(folder.Cache).FullName, "BattleMusic_Daedalus boss high");
                string output = folder.Run();
                Assert.Contains("Reminiscence/BattleMusic_Daedalus has no base layer.", output);
                Assert.Contains("No Reminiscence tracks were registered.", output);
                Assert.Contains("[screen] Reminiscence could not load MT1 music.", output);
            }
        }

        [Fact]
        public void BossSwapOffNeverSwaps()
        {
            using (var folder = new GameFolder(true))
            {
                // With BossMusics off, even two registered boss pieces leave every
                // BattleMusic_Arkios and BattleMusic_Fleshweaver battle on its own track.
                folder.WriteConfig("[Music]\nBossMusics = false\n");
                GameFolder.WriteCache(Directory.CreateDirectory(folder.Cache).FullName, "BattleMusic_Daedalus boss base", "BattleMusic_Talos boss base");
                string output = folder.Run();
                Assert.Contains("Registered 2 Reminiscence tracks.", output);
                Assert.All(GameFolder.Played(output, "BattleMusic_Arkios").Concat(GameFolder.Played(output, "BattleMusic_Fleshweaver")),
                    line => Assert.DoesNotContain("Reminiscence/", line));
            }
        }
    }
}
