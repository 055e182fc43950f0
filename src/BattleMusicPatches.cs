/*
 * Lets a boss fight play an extra track in place of its usual music, and keeps the audio data of
 * the plugin's added clips from being unloaded, using Harmony patches on the SoundManager type
 * found by name at runtime. StartPatch runs MusicInstaller.Install after SoundManager.Start. The
 * installer calls Remember for each track it registers, filling the Loaded set. PlayPatch's prefix
 * checks that set before it swaps a boss track name for its alternate, and in restart battle mode
 * its postfix moves the mixer back to the Base snapshot. Each SoundManager patch turns itself off
 * through Prepare when its target type or method cannot be found.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Reminiscence
{
    internal static class BattleMusicPatches
    {
        /// <summary>
        /// Marks a track id as registered so PlayPatch may choose it. Null or empty ids are
        /// ignored, and the set absorbs repeats.
        /// </summary>
        internal static void Remember(string trackId)
        {
            if (!string.IsNullOrEmpty(trackId))
            {
                Loaded.Add(trackId);
            }
        }

        /// <summary>
        /// Keys are the track names passed to PlayBattleMusic and values are alternate track ids. A
        /// value is only used once Remember has been given that exact id, so a value the installer
        /// never registers never replaces anything.
        /// </summary>
        private static readonly Dictionary<string, string> BossAlternates = new Dictionary<string, string>
        {
            { "BattleMusic_Arkios", "Reminiscence/BattleMusic_Daedalus" },
            { "BattleMusic_Fleshweaver", "Reminiscence/BattleMusic_Talos" },
            { "BattleMusic_Cael", "Reminiscence/BattleMusic_Fel" },
            { "BattleMusic_HallowStryx", "Reminiscence/BattleMusic_Archus" },
            { "BattleMusic_Seraph", "Reminiscence/BattleMusic_Seraph" },
            { "BattleMusic_Titans", "Reminiscence/BattleMusic_TLD" },
        };
        /// <summary>
        /// Shared across all calls. Next(2) returns 0 or 1, so an eligible boss call is swapped
        /// about half the time.
        /// </summary>
        private static readonly System.Random Coin = new System.Random();
        /// <summary>
        /// Written only by Remember. It stays empty until an install registers tracks, and until
        /// then the prefix never swaps anything.
        /// </summary>
        private static readonly HashSet<string> Loaded = new HashSet<string>();

        [HarmonyPatch]
        private static class StartPatch
        {
            /// <summary>
            /// When Prepare returns false, Harmony skips this patch, so a missing SoundManager type
            /// or Start method leaves the game unpatched rather than failing.
            /// </summary>
            private static bool Prepare() => TargetMethod() != null;

            private static MethodBase TargetMethod()
            {
                Type soundManager = AccessTools.TypeByName("SoundManager");
                return soundManager == null
                    ? null
                    : AccessTools.Method(soundManager, "Start");
            }

            /// <summary>
            /// Any exception from the installer is logged here instead of leaving the patched Start
            /// method.
            /// </summary>
            private static void Postfix(MonoBehaviour __instance)
            {
                try
                {
                    MusicInstaller.Install(__instance);
                }
                catch (Exception exception)
                {
                    Plugin.LogSource.LogError(string.Format("Music install failed: {0}", exception));
                }
            }
        }

        [HarmonyPatch]
        private static class PlayPatch
        {
            /// <summary>
            /// Same guard as StartPatch, applied to PlayBattleMusic.
            /// </summary>
            private static bool Prepare() => TargetMethod() != null;

            private static MethodBase TargetMethod()
            {
                Type soundManager = AccessTools.TypeByName("SoundManager");
                return soundManager == null
                    ? null
                    : AccessTools.Method(soundManager, "PlayBattleMusic");
            }

            // Only a boss title with another loaded track is a candidate, and it is swapped on
            // a coin flip.
            private static void Prefix(ref string trackNameOverride)
            {
                // With the config toggle off, the argument reaches PlayBattleMusic unchanged.
                if (!Plugin.BossMusics.Value)
                {
                    return;
                }

                if (string.IsNullOrEmpty(trackNameOverride))
                {
                    return;
                }

                string alternate;
                if (!BossAlternates.TryGetValue(trackNameOverride, out alternate))
                {
                    return;
                }

                if (!Loaded.Contains(alternate))
                {
                    return;
                }

                // Example: the override is "BattleMusic_Cael" and "Reminiscence/BattleMusic_Fel"
                // has been remembered. A 0 rewrites the argument before the original method reads
                // it, and a 1 keeps the original title.
                if (Coin.Next(2) == 0)
                {
                    trackNameOverride = alternate;
                }
            }

            // A restart battle changes tracks without changing the intensity snapshot, so the
            // mixer is returned to the Base snapshot at the queued track's High transition rate.
            private static void Postfix(MonoBehaviour __instance)
            {
                // Outside restart battle mode the snapshot is left alone.
                if (!InRestart(__instance))
                {
                    return;
                }

                try
                {
                    // Falls back to 0 seconds when any step of the lookup below finds nothing.
                    float seconds = HighTransitionSeconds(__instance);
                    MethodInfo transition = AccessTools.Method(__instance.GetType(), "TransitionToSnapshot");
                    // The method is looked up by name on the runtime type. If it is absent, the
                    // null-conditional call does nothing and nothing is logged.
                    transition?.Invoke(__instance, new object[] { "Base", seconds });
                }
                catch (Exception exception)
                {
                    Plugin.LogSource.LogError("Could not return music to the base layer: " + exception.Message);
                }
            }

            /// <summary>
            /// Walks the audio system to its _musicState array, takes the entry after
            /// _musicNextTrackSlot, then follows its MusicDefinition to its Snapshots. It returns
            /// TransitionTimeSeconds from the first snapshot named "High" that holds a float, and
            /// returns 0 when any link is missing.
            /// </summary>
            private static float HighTransitionSeconds(MonoBehaviour soundManager)
            {
                Component audioSystem = soundManager.GetComponent(AccessTools.TypeByName("ShinyShoe.Audio.CoreAudioSystem"));
                if (audioSystem == null)
                {
                    return 0f;
                }

                Type systemType = audioSystem.GetType();
                Array states = AccessTools.Field(systemType, "_musicState")?.GetValue(audioSystem) as Array;
                object slot = AccessTools.Field(systemType, "_musicNextTrackSlot")?.GetValue(audioSystem);
                if (states == null || slot == null || states.Length == 0)
                {
                    return 0f;
                }

                // The queued entry is the slot after the next-track slot, wrapping around.
                // Example: with 2 states and slot 1, index (1 + 1) % 2 = 0 is read.
                object queued = states.GetValue(((int)slot + 1) % states.Length);
                object definition = queued == null ? null : AccessTools.Field(queued.GetType(), "MusicDefinition")?.GetValue(queued);
                Array snapshots = definition == null ? null : AccessTools.Field(definition.GetType(), "Snapshots")?.GetValue(definition) as Array;
                if (snapshots == null)
                {
                    return 0f;
                }

                foreach (object snapshot in snapshots)
                {
                    if (snapshot == null || !"High".Equals(AccessTools.Field(snapshot.GetType(), "Name")?.GetValue(snapshot) as string))
                    {
                        continue;
                    }

                    object value = AccessTools.Field(snapshot.GetType(), "TransitionTimeSeconds")?.GetValue(snapshot);
                    // Only a boxed float is accepted. A snapshot whose field is missing or of
                    // another type is passed over, and the loop goes on to later "High" entries.
                    if (value is float seconds)
                    {
                        return seconds;
                    }
                }

                return 0f;
            }

            /// <summary>
            /// Reads the saveManager field and its IsInRestartBattleMode property. The result is
            /// false when the save manager is null, the property is absent, or its value is not a
            /// bool.
            /// </summary>
            private static bool InRestart(MonoBehaviour soundManager)
            {
                object saveManager = AccessTools.Field(soundManager.GetType(), "saveManager").GetValue(soundManager);
                if (saveManager == null)
                {
                    return false;
                }

                PropertyInfo property = AccessTools.Property(saveManager.GetType(), "IsInRestartBattleMode");
                object value = property == null ? null : property.GetValue(saveManager);
                return value is bool inRestart && inRestart;
            }
        }

        // Clips added by this plugin keep their audio data loaded.
        [HarmonyPatch(typeof(AudioClip), "UnloadAudioData")]
        private static class KeepClipDataPatch
        {
            /// <summary>
            /// Returning false skips the original UnloadAudioData. The name test is ordinal and
            /// case-sensitive, and a null clip or null name lets the original run.
            /// </summary>
            private static bool Prefix(AudioClip __instance)
            {
                return __instance == null || __instance.name == null || !__instance.name.StartsWith("Reminiscence/", StringComparison.Ordinal);
            }
        }
    }
}
