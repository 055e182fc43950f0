using System.IO;

namespace Reminiscence
{
    /// <summary>
    /// The Last Divinity bundle decides whether BattleMusic_TLD may register.
    /// </summary>
    internal static class TldInstall
    {
        public const string BundlePath = "MonsterTrain_Data/StreamingAssets/TheLastDivinity.bundle";

        public static bool Present(string mt1)
        {
            return File.Exists(Path.Combine(mt1, BundlePath));
        }
    }
}
