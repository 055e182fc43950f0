// Stand-in for the game engine's audio types (UnityEngine, UnityEngine.Audio): clips that hold their
// samples in memory and a mixer made of named groups and snapshots. Nothing is played.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded,
        Loaded
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        /// <summary>
        /// Frames, that is samples per channel.
        /// </summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public AudioDataLoadState loadState
        {
            get { return _data == null ? AudioDataLoadState.Unloaded : AudioDataLoadState.Loaded; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        /// <summary>
        /// Copies interleaved samples in from frame offsetSamples. False once the data is unloaded.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (_data == null)
            {
                return false;
            }

            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (_data == null)
            {
                return false;
            }

            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>
        /// Drops the samples. Never inlined, so a patch on it applies to every caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UnloadAudioData()
        {
            _data = null;
            return true;
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object
    {
    }

    public sealed class AudioMixerSnapshot : Object
    {
    }

    /// <summary>
    /// The host builds the stand-in's mixer from the names of its groups and snapshots.
    /// </summary>
    public sealed class AudioMixer : Object
    {
        private readonly AudioMixerGroup[] _groups;
        private readonly AudioMixerSnapshot[] _snapshots;

        public AudioMixer(string name, string[] groups, string[] snapshots)
        {
            this.name = name;
            _groups = Array.ConvertAll(groups, group => new AudioMixerGroup { name = group });
            _snapshots = Array.ConvertAll(snapshots, snapshot => new AudioMixerSnapshot { name = snapshot });
        }

        /// <summary>
        /// Every group whose name holds subPath.
        /// </summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return Array.FindAll(_groups, group => group.name.Contains(subPath));
        }

        public AudioMixerSnapshot FindSnapshot(string name)
        {
            return Array.Find(_snapshots, snapshot => snapshot.name == name);
        }
    }
}
