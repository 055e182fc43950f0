using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Reminiscence
{
    /// <summary>
    /// The plug-in the loader starts. Awake binds the settings, applies every Harmony patch of this
    /// assembly and then starts the music install.
    /// </summary>
    [BepInPlugin("Reminiscence", "Reminiscence", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource LogSource;
        internal static ConfigEntry<string> Mt1Path;
        internal static ConfigEntry<bool> BossMusics;
        internal static Plugin Instance;

        private void Awake()
        {
            Instance = this;
            LogSource = Logger;
            Mt1Path = Config.Bind("MT1", "InstallPath", "", "The MT1 folder, the one that holds MonsterTrain.exe.");
            BossMusics = Config.Bind("Music", "BossMusics", true, "Lets a boss battle play an MT1 boss theme in place of its own.");
            new Harmony("Reminiscence").PatchAll(typeof(Plugin).Assembly);
            MusicInstaller.OnPluginAwake();
        }
    }
}
