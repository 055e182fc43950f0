// The example host: the stand-in game with its loader. It loads the plug-ins from the game folder,
// builds the scene, steps frames through the loading screen, shows the main menu, plays battles,
// unloads the clips' data and quits. Usage: Example [--game FOLDER] [--quit-while-loading]
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using ShinyShoe.Audio;
using ShinyShoe.Loading;
using UnityEngine;
using UnityEngine.Audio;

internal static class Program
{
    private static readonly string[] Bosses = { "BattleMusic_Arkios", "BattleMusic_Fleshweaver", "BattleMusic_Cael", "BattleMusic_HallowStryx", "BattleMusic_Seraph", "BattleMusic_Titans" };
    private static readonly string[] Fields = { "BattleMusic_Frontier", "BattleMusic_Clockwork" };

    private static int Main(string[] args)
    {
        // Without --game the folder is MT2 beside the executable.
        string game = Path.Combine(AppContext.BaseDirectory, "MT2");
        bool quitWhileLoading = false;
        for (int i = 0; i < args.Length; i++)
        {
            // A --game with nothing after it falls to the usage branch like any unknown argument:
            // for args {"--game"}, 1 < 1 is false and Main returns 2.
            if (args[i] == "--game" && i + 1 < args.Length)
            {
                game = Path.GetFullPath(args[++i]);
            }
            else if (args[i] == "--quit-while-loading")
            {
                quitWhileLoading = true;
            }
            else
            {
                Console.Error.WriteLine("Usage: Example [--game FOLDER] [--quit-while-loading]");
                return 2;
            }
        }

        // Set before LoadPlugins, since each plug-in's base constructor opens <GUID>.cfg under
        // Paths.ConfigPath when AddComponent creates it.
        Application.dataPath = Path.Combine(game, "MT2_Data");
        Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
        LoadPlugins(Path.Combine(game, "BepInEx", "plugins"));
        SoundManager soundManager = BuildScene();
        new GameObject("Loading screen").AddComponent<LoadingScreen>();
        // Finished is static and turns true only once every task given to LoadingScreen.AddTask
        // reports IsDone, so a task that never finishes keeps this loop going unless
        // --quit-while-loading ends it.
        for (int frame = 1; !LoadingScreen.Finished; frame++)
        {
            EngineLoop.Step();
            Thread.Sleep(10);
            // Only takes effect if loading still runs at frame 50, at least 0.5 s in given the 10
            // ms sleeps.
            if (quitWhileLoading && frame == 50)
            {
                Console.WriteLine("Quitting while the loading screen is up.");
                Application.Quit();
                return 0;
            }
        }

        new GameObject("Main menu").AddComponent<MainMenuScreen>();
        // Three frames give per-frame code, such as StatusNotices waiting for a MainMenuScreen
        // object, time to see the menu.
        Steps(3);
        // Read after those frames, so changes the plug-ins made to the definitions or lists show
        // in the printout.
        MusicDefData.MusicDefinition[] tracks = ((CoreAudioSystem)soundManager.GetComponent(typeof(CoreAudioSystem))).AudioSystemData.MusicDefData.Tracks;
        Console.WriteLine("Music definitions: " + string.Join(", ", Array.ConvertAll(tracks, track => track.Name)));
        Console.WriteLine("Battle list: " + Entries(soundManager.battleMusicTracks));
        Console.WriteLine("Boss list: " + Entries(soundManager.bossBattleMusicTracks));
        Console.WriteLine("Random bucket: " + Entries(soundManager.battleMusicTrackRandomBucket));

        // Each entry of the lists once, each boss theme eight times, one battle with no track
        // named, then a restart battle.
        var battles = new List<string>();
        // Unchanged lists give 2 field entries, 6 boss entries, 6 × 8 = 48 repeats and one null:
        // 57 battles.
        soundManager.battleMusicTracks.ForEach(entry => battles.Add(entry.trackNameData));
        soundManager.bossBattleMusicTracks.ForEach(entry => battles.Add(entry.trackNameData));
        foreach (string boss in Bosses)
        {
            battles.AddRange(new[] { boss, boss, boss, boss, boss, boss, boss, boss });
        }

        // A null name makes PlayBattleMusic draw a random entry from the random bucket, which
        // SoundManager.Start fills with the battle list.
        battles.Add(null);
        foreach (string battle in battles)
        {
            Console.WriteLine("Battle: " + (battle ?? "(none named)") + ".");
            soundManager.PlayBattleMusic(battle);
            Steps(1);
        }

        // Set on the SaveManager that BuildScene gave the sound manager; no frame is stepped after
        // this last battle.
        soundManager.saveManager.IsInRestartBattleMode = true;
        Console.WriteLine("Restart battle: " + Fields[0] + ".");
        soundManager.PlayBattleMusic(Fields[0]);

        var kept = new List<string>();
        var unloaded = new List<string>();
        // Walks the array read before the battles, so a Tracks array set later is not seen.
        foreach (MusicDefData.MusicDefinition track in tracks)
        {
            foreach (MusicDefData.MusicClipDefinition clip in track.Clips)
            {
                // A clip still Loaded right after UnloadAudioData counts as kept; with
                // UnloadAudioData unpatched, every clip ends unloaded.
                clip.Clip.UnloadAudioData();
                (clip.Clip.loadState == AudioDataLoadState.Loaded ? kept : unloaded).Add(clip.Clip.name);
            }
        }

        Console.WriteLine("Clips kept loaded: " + string.Join(", ", kept));
        Console.WriteLine("Clips unloaded: " + string.Join(", ", unloaded));
        Console.WriteLine("Quitting.");
        Application.Quit();
        return 0;
    }

    /// <summary>
    /// As the loader does: every class with [BepInPlugin] in the folder's assemblies is added as a
    /// component of its own object, which runs its Awake.
    /// </summary>
    private static void LoadPlugins(string folder)
    {
        string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.dll") : new string[0];
        foreach (string file in files)
        {
            // A file that is not a .NET assembly, or whose types cannot all load, throws here and
            // ends the host.
            foreach (Type type in Assembly.LoadFrom(file).GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                // A type needs both the attribute and the BaseUnityPlugin base; either alone is
                // skipped.
                if (info != null && typeof(BaseUnityPlugin).IsAssignableFrom(type))
                {
                    new GameObject(info.Name).AddComponent(type);
                }
            }
        }
    }

    /// <summary>
    /// A sound manager with its audio system: a menu track, then battle tracks on one mixer with
    /// Base and High layers.
    /// </summary>
    private static SoundManager BuildScene()
    {
        // All tracks share this mixer; FindMatchingGroups matches by substring, so Base and High
        // each find one group, and the High snapshot definition points at High Intensity.
        var mixer = new AudioMixer("BattleMusicMixer", new[] { "Master", "Base", "High" }, new[] { "Base", "High Intensity" });
        var tracks = new List<MusicDefData.MusicDefinition> { Track("MainMenu", mixer) };
        var soundObject = new GameObject("SoundManager");
        var audioSystem = soundObject.AddComponent<CoreAudioSystem>();
        var soundManager = soundObject.AddComponent<SoundManager>();
        soundManager.saveManager = new SaveManager();
        foreach (string name in Fields)
        {
            tracks.Add(Track(name, mixer));
            // trackNameData equals the definition's Name, which PlayMusic matches exactly, e.g.
            // key Music_BattleMusic_Frontier for BattleMusic_Frontier.
            soundManager.battleMusicTracks.Add(new SoundManager.BattleMusicTrack { publicTrackNameKey = "Music_" + name, trackNameData = name });
        }

        foreach (string name in Bosses)
        {
            tracks.Add(Track(name, mixer));
            soundManager.bossBattleMusicTracks.Add(new SoundManager.BattleMusicTrack { publicTrackNameKey = "Music_" + name, trackNameData = name });
        }

        // Nine definitions in all: MainMenu, which neither list names, the two field tracks and
        // the six boss tracks.
        audioSystem.AudioSystemData.MusicDefData.Tracks = tracks.ToArray();
        return soundManager;
    }

    private static MusicDefData.MusicDefinition Track(string name, AudioMixer mixer)
    {
        // Each clip is 800 mono frames at 8000 Hz, a tenth of a second.
        return new MusicDefData.MusicDefinition
        {
            Name = name,
            Mixer = mixer,
            Clips = new[]
            {
                new MusicDefData.MusicClipDefinition { Clip = AudioClip.Create(name + ".base", 800, 1, 8000, false), MixerGroup = mixer.FindMatchingGroups("Base")[0] },
                new MusicDefData.MusicClipDefinition { Clip = AudioClip.Create(name + ".high", 800, 1, 8000, false), MixerGroup = mixer.FindMatchingGroups("High")[0] }
            },
            Snapshots = new[]
            {
                new MusicDefData.MusicSnapshotDefinition { Name = "Base", Snapshot = mixer.FindSnapshot("Base"), TransitionTimeSeconds = 1f },
                new MusicDefData.MusicSnapshotDefinition { Name = "High", Snapshot = mixer.FindSnapshot("High Intensity"), TransitionTimeSeconds = 2.5f }
            }
        };
    }

    private static string Entries(List<SoundManager.BattleMusicTrack> entries)
    {
        // An empty list prints nothing after the label.
        return string.Join(", ", entries.ConvertAll(entry => entry.publicTrackNameKey + " = " + entry.trackNameData));
    }

    private static void Steps(int count)
    {
        for (int i = 0; i < count; i++)
        {
            EngineLoop.Step();
        }
    }
}
