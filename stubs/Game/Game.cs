// Stand-in for the game's own assembly: the sound manager, its audio system and music definitions,
// the loading screen and the main menu, in the shapes the plug-in reads by name. Nothing is played:
// the audio system prints what would play.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ShinyShoe.Audio;
using UnityEngine;
using UnityEngine.Audio;

public class SaveManager
{
    public bool IsInRestartBattleMode { get; set; }
}

public class MainMenuScreen : MonoBehaviour
{
    private void Awake()
    {
        Console.WriteLine("Main menu is up.");
    }
}

public class SoundManager : MonoBehaviour
{
    public class BattleMusicTrack
    {
        public string publicTrackNameKey;
        public string trackNameData;
    }

    public SaveManager saveManager;
    public List<BattleMusicTrack> battleMusicTracks = new List<BattleMusicTrack>();
    public List<BattleMusicTrack> bossBattleMusicTracks = new List<BattleMusicTrack>();
    public List<BattleMusicTrack> battleMusicTrackRandomBucket = new List<BattleMusicTrack>();
    private readonly System.Random _random = new System.Random();

    /// <summary>
    /// The random bucket starts as the regular battle list.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        battleMusicTrackRandomBucket.AddRange(battleMusicTracks);
    }

    /// <summary>
    /// Plays the named track, or one from the random bucket when none is named.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayBattleMusic(string trackNameOverride)
    {
        string track = trackNameOverride;
        if (string.IsNullOrEmpty(track) && battleMusicTrackRandomBucket.Count > 0)
        {
            track = battleMusicTrackRandomBucket[_random.Next(battleMusicTrackRandomBucket.Count)].trackNameData;
        }

        AudioSystem().PlayMusic(track);
    }

    public void TransitionToSnapshot(string snapshotName, float seconds)
    {
        AudioSystem().TransitionToSnapshot(snapshotName, seconds);
    }

    private CoreAudioSystem AudioSystem()
    {
        return (CoreAudioSystem)GetComponent(typeof(CoreAudioSystem));
    }
}

namespace ShinyShoe.Audio
{
    public class AudioSystemData
    {
        public MusicDefData MusicDefData = new MusicDefData();
    }

    public class MusicDefData
    {
        public class MusicClipDefinition
        {
            public AudioClip Clip;
            public AudioMixerGroup MixerGroup;
        }

        public class MusicSnapshotDefinition
        {
            public string Name;
            public AudioMixerSnapshot Snapshot;
            public float TransitionTimeSeconds;
        }

        public class MusicDefinition
        {
            public string Name;
            public AudioMixer Mixer;
            public MusicClipDefinition[] Clips;
            public MusicSnapshotDefinition[] Snapshots;
        }

        public MusicDefinition[] Tracks = new MusicDefinition[0];
    }

    public class CoreAudioSystem : MonoBehaviour
    {
        public class MusicState
        {
            public MusicDefData.MusicDefinition MusicDefinition;
        }

        public AudioSystemData AudioSystemData = new AudioSystemData();
        private readonly MusicState[] _musicState = { new MusicState(), new MusicState() };
        private int _musicNextTrackSlot;

        /// <summary>
        /// Queues the named definition into the next slot and moves the slot on.
        /// </summary>
        public void PlayMusic(string trackName)
        {
            MusicDefData.MusicDefinition definition = Array.Find(AudioSystemData.MusicDefData.Tracks, track => track.Name == trackName);
            if (definition == null)
            {
                Console.WriteLine("No music definition is named " + trackName + ".");
                return;
            }

            _musicState[_musicNextTrackSlot].MusicDefinition = definition;
            _musicNextTrackSlot = (_musicNextTrackSlot + 1) % _musicState.Length;
            Console.WriteLine("Now playing " + definition.Name + " (" + string.Join(", ", Array.ConvertAll(definition.Clips, clip => clip.Clip.name)) + ").");
        }

        /// <summary>
        /// Moves the mixer of the last queued track to the snapshot its definition names so.
        /// </summary>
        public void TransitionToSnapshot(string snapshotName, float seconds)
        {
            MusicDefData.MusicDefinition playing = _musicState[(_musicNextTrackSlot + _musicState.Length - 1) % _musicState.Length].MusicDefinition;
            MusicDefData.MusicSnapshotDefinition snapshot = playing == null ? null : Array.Find(playing.Snapshots, candidate => candidate.Name == snapshotName);
            if (snapshot != null)
            {
                Console.WriteLine("Mixer " + playing.Mixer.name + " moves to snapshot " + snapshot.Snapshot.name + " over " + seconds.ToString(CultureInfo.InvariantCulture) + " seconds.");
            }
        }
    }
}

namespace ShinyShoe.Loading
{
    public interface LoadingTask
    {
        bool IsDone();
    }

    public class LoadWaitPredicateTask : LoadingTask
    {
        private readonly Func<bool> _predicate;

        public LoadWaitPredicateTask(Func<bool> predicate, LoadingScreen.DisplayStyle style, string description)
        {
            _predicate = predicate;
        }

        public bool IsDone()
        {
            return _predicate();
        }
    }

    /// <summary>
    /// Polls its tasks once a frame and is finished when none is left waiting. In the stand-in every
    /// task holds the screen.
    /// </summary>
    public class LoadingScreen : MonoBehaviour
    {
        public enum DisplayStyle
        {
            FullScreen
        }

        private static readonly List<LoadingTask> Tasks = new List<LoadingTask>();

        public static bool Finished { get; private set; }

        public static void AddTask(LoadingTask task, bool holdScreen)
        {
            Tasks.Add(task);
        }

        private void Start()
        {
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            Console.WriteLine("Loading screen is up.");
            Tasks.RemoveAll(task => task.IsDone());
            while (Tasks.Count > 0)
            {
                yield return null;
                Tasks.RemoveAll(task => task.IsDone());
            }

            Finished = true;
            Console.WriteLine("Loading screen is done.");
        }
    }
}
