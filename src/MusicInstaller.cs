/*
 * Installs extracted MT1 music into the game's audio system and manages the external extractor
 * that produces it. On plugin awake it resolves the install. A cache that Load accepts is used as
 * it is. Otherwise the extractor starts as a child process and a loading-screen task polls
 * ExtractionFinished. After SoundManager.Start, Install either waits frame by frame for the
 * process or calls InstallNow. InstallNow builds music definitions by reflection from a template
 * battle track, appends them to the track array, and adds track list entries and remembered ids.
 * The static fields _process, _installed and _extractDone carry state between these calls, and
 * ReadyToReport is set before StatusNotices.WatchForMainMenu is called.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Audio;

namespace Reminiscence
{
    internal static class MusicInstaller
    {
        /// <summary>
        /// Set only at the end of an InstallNow that registered at least one track. After that,
        /// Install does no more work.
        /// </summary>
        private static bool _installed;
        /// <summary>
        /// Once set, ExtractionFinished returns true at once and does not hide the notice or log
        /// again.
        /// </summary>
        private static bool _extractDone;
        /// <summary>
        /// The extractor process. It is null before a start, when a start failed, or after
        /// FinishProcess has taken it.
        /// </summary>
        private static Process _process;

        internal static bool Installed
        {
            get { return _installed; }
        }

        internal static bool ReadyToReport { get; private set; }

        internal static bool ExtractionRunning
        {
            get { return _process != null && !_process.HasExited; }
        }

        /// <summary>
        /// Installed first, then a missing install, otherwise the install was found but loading
        /// failed. The path is resolved again on each call.
        /// </summary>
        internal static string MenuMessage()
        {
            if (_installed)
            {
                return "Reminiscence Activated!";
            }

            if (Mt1Install.Resolve(Plugin.Mt1Path.Value) == null)
            {
                return "Cannot find MT1 installation.";
            }

            return "Reminiscence could not load MT1 music.";
        }

        // If the cache already holds a valid manifest, nothing is extracted. Otherwise the
        // extractor runs as a separate process and the loading screen is held until it ends.
        public static void OnPluginAwake()
        {
            // Subscribed before any early return, so OnQuit is registered whichever branch
            // follows.
            Application.quitting += OnQuit;
            string mt1 = Mt1Install.Resolve(Plugin.Mt1Path.Value);
            if (mt1 == null)
            {
                Plugin.LogSource.LogError("MT1 not found. Set MT1 InstallPath in the Reminiscence config and restart.");
                ReadyToReport = true;
                StatusNotices.WatchForMainMenu(Plugin.Instance);
                return;
            }

            // With a valid cache, ReadyToReport stays false here, and Install sets it after
            // SoundManager.Start.
            if (MusicCache.Load(MusicCache.DirectoryForPlugin()) != null)
            {
                return;
            }

            if (!BeginExtract(mt1, MusicCache.DirectoryForPlugin()))
            {
                Plugin.LogSource.LogError("Music cache is missing at " + MusicCache.DirectoryForPlugin() + ".");
                ReadyToReport = true;
                StatusNotices.WatchForMainMenu(Plugin.Instance);
                return;
            }

            // Reached only when a process was started.
            HoldLoadingScreen();
        }

        // Runs after SoundManager.Start.
        public static void Install(MonoBehaviour soundManager)
        {
            // A repeat call after success only reports again.
            if (_installed)
            {
                ReadyToReport = true;
                StatusNotices.WatchForMainMenu(soundManager);
                return;
            }

            // While the extraction is still running this waits for it instead of blocking the
            // game thread, and the menu message is held back meanwhile.
            if (_process != null && !_process.HasExited)
            {
                soundManager.StartCoroutine(InstallWhenExtracted(soundManager));
                return;
            }

            // The finally block sets ReadyToReport and starts the watcher even when InstallNow
            // returns early or throws. An exception still travels on to StartPatch, which logs it.
            try
            {
                InstallNow(soundManager);
            }
            finally
            {
                ReadyToReport = true;
                StatusNotices.WatchForMainMenu(soundManager);
            }
        }

        private static void InstallNow(MonoBehaviour soundManager)
        {
            // Runs before the cache is read, so an exited extractor's failure code is logged and
            // its handle released first.
            FinishProcess();
            string mt1 = Mt1Install.Resolve(Plugin.Mt1Path.Value);
            if (mt1 == null)
            {
                Plugin.LogSource.LogError("MT1 not found. Set MT1 InstallPath in the Reminiscence config and restart.");
                return;
            }

            bool tld = TldInstall.Present(mt1);
            string cacheDir = MusicCache.DirectoryForPlugin();
            MusicManifest manifest = MusicCache.Load(cacheDir);
            if (manifest == null)
            {
                Plugin.LogSource.LogError("Music cache is missing at " + cacheDir + ".");
                return;
            }

            Plugin.LogSource.LogInfo(string.Format("Music cache has {0} pieces. TLD bundle on disk: {1}.", manifest.pieces.Length, tld));

            Type audioSystemType = AccessTools.TypeByName("ShinyShoe.Audio.CoreAudioSystem");
            Component audioSystem = soundManager.GetComponent(audioSystemType);
            if (audioSystem == null)
            {
                Plugin.LogSource.LogError("CoreAudioSystem is missing from SoundManager.");
                return;
            }

            object audioData = Field(audioSystem, "AudioSystemData");
            object musicData = Field(audioData, "MusicDefData");
            // Field throws MissingFieldException when any of these names is absent, and StartPatch
            // catches it.
            Array existing = (Array)Field(musicData, "Tracks");

            // The first track named with the "BattleMusic_" prefix supplies the mixer shared by
            // every new definition.
            object template = FindTemplate(existing);
            if (template == null)
            {
                Plugin.LogSource.LogError("MT2 battle music definitions were not found.");
                return;
            }

            AudioMixer mixer = (AudioMixer)Field(template, "Mixer");
            AudioMixerGroup baseGroup = FindGroup(mixer, "Base");
            AudioMixerGroup highGroup = FindGroup(mixer, "High");
            AudioMixerSnapshot baseSnapshot = mixer.FindSnapshot("Base");
            // The High group and snapshot may be null here. Only "field" pieces need them, and
            // TryCreate checks for that.
            AudioMixerSnapshot highSnapshot = mixer.FindSnapshot("High Intensity");
            if (baseGroup == null || baseSnapshot == null)
            {
                Plugin.LogSource.LogError("BattleMusic mixer is missing its Base group or snapshot.");
                return;
            }

            // The clip and snapshot definition types are looked up as nested types of the type
            // that declares the track element type.
            Type musicClass = existing.GetType().GetElementType();
            Type clipType = musicClass.DeclaringType.GetNestedType("MusicClipDefinition");
            Type snapType = musicClass.DeclaringType.GetNestedType("MusicSnapshotDefinition");

            var created = new System.Collections.Generic.List<object>();
            foreach (MusicPiece piece in manifest.pieces)
            {
                if (piece == null || string.IsNullOrEmpty(piece.trackId))
                {
                    continue;
                }

                // The TLD piece is only built when TldInstall finds its bundle.
                if (piece.musicId == "BattleMusic_TLD" && !tld)
                {
                    Plugin.LogSource.LogInfo("The Last Divinity bundle is absent. BattleMusic_TLD stays out.");
                    continue;
                }

                object music = TryCreate(cacheDir, piece, musicClass, clipType, snapType, mixer, baseGroup, highGroup, baseSnapshot, highSnapshot);
                if (music != null)
                {
                    created.Add(music);
                    // List entries and remembered ids are added only for pieces whose definition
                    // was built.
                    AddTrackEntry(soundManager, piece);
                    BattleMusicPatches.Remember(piece.trackId);
                    Plugin.LogSource.LogInfo("Registered " + piece.name + " as " + piece.trackId + ".");
                }
            }

            if (created.Count == 0)
            {
                Plugin.LogSource.LogError("No Reminiscence tracks were registered.");
                return;
            }

            // Arrays have fixed length, so a larger one replaces the original. Example: 10
            // existing and 3 created give 13 slots, with the originals kept at 0..9 and the new
            // tracks at 10..12.
            Array grown = Array.CreateInstance(musicClass, existing.Length + created.Count);
            Array.Copy(existing, grown, existing.Length);
            for (int i = 0; i < created.Count; i++)
            {
                grown.SetValue(created[i], existing.Length + i);
            }

            // Only this write changes Tracks. When nothing was created, the earlier return leaves
            // it unchanged and _installed stays false.
            SetField(musicData, "Tracks", grown);
            _installed = true;
            Plugin.LogSource.LogInfo(string.Format("Registered {0} Reminiscence tracks. TLD bundle: {1}.", created.Count, tld));
        }

        /// <summary>
        /// Returns false when ReminiscenceExtract.exe is not beside the plugin assembly or
        /// Process.Start returns null. The cache directory is created before the process starts.
        /// </summary>
        private static bool BeginExtract(string mt1, string cacheDir)
        {
            string extractor = Path.Combine(Path.GetDirectoryName(typeof(MusicInstaller).Assembly.Location), "ReminiscenceExtract.exe");
            if (!File.Exists(extractor))
            {
                return false;
            }

            Plugin.LogSource.LogInfo("Extracting MT1 music into " + cacheDir + ".");
            Directory.CreateDirectory(cacheDir);
            var startInfo = new ProcessStartInfo
            {
                FileName = extractor,
                Arguments = "--mt1 " + QuoteArgument(mt1) + " --out " + QuoteArgument(cacheDir),
                UseShellExecute = false,
                CreateNoWindow = true
            };
            _process = Process.Start(startInfo);
            if (_process != null)
            {
                StatusNotices.ShowExtraction();
            }

            return _process != null;
        }

        // Quotes a value as a single command-line argument, escaping quotes and the
        // backslashes that precede them or the closing quote.
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char character in value ?? "")
            {
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (character == '"')
                {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    builder.Append('\\', backslashes);
                }

                builder.Append(character);
                backslashes = 0;
            }

            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        // The loading screen types are found by name rather than referenced directly.
        private static void HoldLoadingScreen()
        {
            // If any type or the AddTask(LoadingTask, bool) overload is missing, an error is
            // logged and startup is not held, while the extraction still runs.
            Type loadingScreenType = AccessTools.TypeByName("ShinyShoe.Loading.LoadingScreen");
            Type taskType = AccessTools.TypeByName("ShinyShoe.Loading.LoadWaitPredicateTask");
            Type taskInterface = AccessTools.TypeByName("ShinyShoe.Loading.LoadingTask");
            Type styleType = loadingScreenType?.GetNestedType("DisplayStyle");
            MethodInfo addTask = loadingScreenType == null || taskInterface == null
                ? null
                : AccessTools.Method(loadingScreenType, "AddTask", new[] { taskInterface, typeof(bool) });

            if (taskType == null || styleType == null || addTask == null)
            {
                Plugin.LogSource.LogError("Loading screen is unavailable. Startup will not wait for music extraction.");
                return;
            }

            // The task gets ExtractionFinished as its predicate, the FullScreen display style and
            // null as its third argument. AddTask is then invoked as a static method with true.
            object task = Activator.CreateInstance(taskType, new object[] { (Func<bool>)ExtractionFinished, Enum.Parse(styleType, "FullScreen"), null });
            addTask.Invoke(null, new[] { task, true });
            Plugin.LogSource.LogInfo("Holding the loading screen until MT1 music is extracted.");
        }

        /// <summary>
        /// Also returns true when no process was ever started, and latches _extractDone on the
        /// first true.
        /// </summary>
        private static bool ExtractionFinished()
        {
            if (_extractDone)
            {
                return true;
            }

            // The extraction notice is shown again on every poll while the process runs.
            if (_process != null && !_process.HasExited)
            {
                StatusNotices.ShowExtraction();
                return false;
            }

            _extractDone = true;
            StatusNotices.HideExtraction();
            Plugin.LogSource.LogInfo("Music extraction finished. Releasing the loading screen.");
            return true;
        }

        /// <summary>
        /// Checks once per frame on the sound manager's coroutine, then calls Install again, which
        /// now passes the wait and runs InstallNow.
        /// </summary>
        private static IEnumerator InstallWhenExtracted(MonoBehaviour soundManager)
        {
            while (_process != null && !_process.HasExited)
            {
                yield return null;
            }

            Install(soundManager);
        }

        /// <summary>
        /// Clears _process before disposing it, so ExtractionRunning and the waits see null
        /// afterwards. An error is logged only for a process that has exited with a non-zero code.
        /// </summary>
        private static void FinishProcess()
        {
            Process process = _process;
            _process = null;
            if (process == null)
            {
                return;
            }

            try
            {
                if (process.HasExited && process.ExitCode != 0)
                {
                    Plugin.LogSource.LogError(string.Format("Music extraction failed ({0}).", process.ExitCode));
                }
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Kills an extractor that is still running when the application quits. A failure is
        /// logged, not thrown.
        /// </summary>
        private static void OnQuit()
        {
            if (_process == null || _process.HasExited)
            {
                return;
            }

            try
            {
                _process.Kill();
            }
            catch (Exception exception)
            {
                Plugin.LogSource.LogError("Could not stop music extraction on quit: " + exception.Message);
            }
        }

        /// <summary>
        /// Every piece needs a loaded "base" layer. A "field" piece also needs a "high" layer plus
        /// the High group and snapshot, and gets two clips and two snapshots. Other roles get one
        /// of each. Any missing part logs where noted and returns null.
        /// </summary>
        private static object TryCreate(string cacheDir, MusicPiece piece, Type musicType, Type clipType, Type snapType,
            AudioMixer mixer, AudioMixerGroup baseGroup, AudioMixerGroup highGroup,
            AudioMixerSnapshot baseSnapshot, AudioMixerSnapshot highSnapshot)
        {
            MusicLayer baseLayer = FindLayer(piece, "base");
            if (baseLayer == null)
            {
                Plugin.LogSource.LogError(piece.trackId + " has no base layer.");
                return null;
            }

            AudioClip baseClip = LoadLayer(cacheDir, baseLayer, piece.trackId + ".base");
            if (baseClip == null)
            {
                return null;
            }

            Array clips;
            Array snapshots;
            if (piece.role == "field")
            {
                MusicLayer highLayer = FindLayer(piece, "high");
                if (highLayer == null || highGroup == null || highSnapshot == null)
                {
                    Plugin.LogSource.LogError(piece.trackId + " is missing its high layer or the High mixer snapshot.");
                    return null;
                }

                AudioClip highClip = LoadLayer(cacheDir, highLayer, piece.trackId + ".high");
                if (highClip == null)
                {
                    return null;
                }

                clips = Two(clipType, Clip(clipType, baseClip, baseGroup), Clip(clipType, highClip, highGroup));
                // The Base snapshot is given 1 second and the High snapshot 0 seconds as
                // TransitionTimeSeconds.
                snapshots = Two(snapType, Snap(snapType, "Base", baseSnapshot, 1f), Snap(snapType, "High", highSnapshot, 0f));
            }
            else
            {
                clips = One(clipType, Clip(clipType, baseClip, baseGroup));
                snapshots = One(snapType, Snap(snapType, "Base", baseSnapshot, 1f));
            }

            object music = Activator.CreateInstance(musicType);
            if (music == null)
            {
                return null;
            }

            // The track id becomes the definition's Name, and the template's mixer is shared with
            // it.
            SetField(music, "Name", piece.trackId);
            SetField(music, "Mixer", mixer);
            SetField(music, "Clips", clips);
            SetField(music, "Snapshots", snapshots);
            return music;
        }

        private static AudioClip LoadLayer(string cacheDir, MusicLayer layer, string clipName)
        {
            // A null file name becomes "", which joins to the cache directory itself. File.Exists
            // is false for a directory, so that case is logged as missing.
            string path = Path.Combine(cacheDir, layer.file ?? "");
            if (!File.Exists(path))
            {
                Plugin.LogSource.LogError("Missing music file " + path + ".");
                return null;
            }

            return WavPcm.ToClip(path, clipName);
        }

        private static void AddTrackEntry(MonoBehaviour soundManager, MusicPiece piece)
        {
            // "boss" pieces go to the boss list. Every other role goes to the ordinary battle
            // list.
            string listField = piece.role == "boss" ? "bossBattleMusicTracks" : "battleMusicTracks";
            var list = (IList)Field(soundManager, listField);
            Type entryType = soundManager.GetType().GetNestedType("BattleMusicTrack");
            object entry = Activator.CreateInstance(entryType);
            entryType.GetField("publicTrackNameKey").SetValue(entry, MusicTitles.KeyFor(piece));
            entryType.GetField("trackNameData").SetValue(entry, piece.trackId);
            list.Add(entry);
            if (piece.role == "field")
            {
                var bucket = (IList)Field(soundManager, "battleMusicTrackRandomBucket");
                // Field pieces are added to the random bucket only when it already holds entries.
                // An empty bucket is left empty.
                if (bucket.Count > 0)
                {
                    bucket.Add(entry);
                }
            }
        }

        private static object FindTemplate(Array tracks)
        {
            foreach (object track in tracks)
            {
                var name = Field(track, "Name") as string;
                if (name != null && name.StartsWith("BattleMusic_", StringComparison.Ordinal))
                {
                    return track;
                }
            }

            return null;
        }

        private static MusicLayer FindLayer(MusicPiece piece, string id)
        {
            if (piece.layers == null)
            {
                return null;
            }

            foreach (MusicLayer layer in piece.layers)
            {
                if (layer != null && layer.id == id)
                {
                    return layer;
                }
            }

            return null;
        }

        /// <summary>
        /// FindMatchingGroups can return several groups, so only one whose name equals the
        /// requested name exactly is returned. Otherwise the result is null.
        /// </summary>
        private static AudioMixerGroup FindGroup(AudioMixer mixer, string name)
        {
            foreach (AudioMixerGroup group in mixer.FindMatchingGroups(name))
            {
                if (group != null && group.name == name)
                {
                    return group;
                }
            }

            return null;
        }

        private static object Clip(Type clipType, AudioClip clip, AudioMixerGroup group)
        {
            object value = Activator.CreateInstance(clipType);
            SetField(value, "Clip", clip);
            SetField(value, "MixerGroup", group);
            return value;
        }

        private static object Snap(Type snapType, string name, AudioMixerSnapshot snapshot, float seconds)
        {
            object value = Activator.CreateInstance(snapType);
            SetField(value, "Name", name);
            SetField(value, "Snapshot", snapshot);
            SetField(value, "TransitionTimeSeconds", seconds);
            return value;
        }

        private static Array One(Type element, object value)
        {
            Array array = Array.CreateInstance(element, 1);
            array.SetValue(value, 0);
            return array;
        }

        private static Array Two(Type element, object first, object second)
        {
            Array array = Array.CreateInstance(element, 2);
            array.SetValue(first, 0);
            array.SetValue(second, 1);
            return array;
        }

        private static object Field(object target, string name)
        {
            return TargetField(target, name).GetValue(target);
        }

        private static void SetField(object target, string name, object value)
        {
            TargetField(target, name).SetValue(target, value);
        }

        /// <summary>
        /// Resolves fields by name on the runtime type through AccessTools. A missing field throws
        /// MissingFieldException naming the type and the field, rather than returning null.
        /// </summary>
        private static FieldInfo TargetField(object target, string name)
        {
            FieldInfo field = AccessTools.Field(target.GetType(), name);
            if (field == null)
            {
                throw new MissingFieldException(target.GetType().FullName, name);
            }

            return field;
        }
    }
}
