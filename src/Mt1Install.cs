/*
 * Finds the MT1 install directory by trying candidate paths in a fixed order and returning the
 * first one that contains MonsterTrain.exe.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Reminiscence
{
    internal static class Mt1Install
    {
        /// <summary>
        /// Candidates are produced lazily, so later ones are only computed when earlier ones fail.
        /// The result is made absolute, and it is null when no candidate passes.
        /// </summary>
        public static string Resolve(string configured)
        {
            foreach (var candidate in Candidates(configured))
            {
                if (IsInstall(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            return null;
        }

        public static bool IsInstall(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(Path.Combine(path, "MonsterTrain.exe"));
        }

        /// <summary>
        /// Order: the configured path, then MT1_ROOT, then a fixed folder name beside the running
        /// game's folder. Example: dataPath "C:/G/Game/Game_Data" gives buildDir "C:/G/Game" and
        /// parent "C:/G", and the folder is looked for under "C:/G".
        /// </summary>
        private static IEnumerable<string> Candidates(string configured)
        {
            if (!string.IsNullOrWhiteSpace(configured))
            {
                yield return configured;
            }

            string fromEnv = System.Environment.GetEnvironmentVariable("MT1_ROOT");
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                yield return fromEnv;
            }

            string data = Application.dataPath;
            if (string.IsNullOrEmpty(data))
            {
                yield break;
            }

            var buildDir = Path.GetDirectoryName(data);
            var parent = string.IsNullOrEmpty(buildDir) ? null : Path.GetDirectoryName(buildDir);
            if (!string.IsNullOrEmpty(parent))
            {
                yield return Path.Combine(parent, "Monster Train");
            }
        }
    }
}
