using HarmonyLib;
using System;
using System.Collections;
using UnityEngine;

namespace Reminiscence
{
    /// <summary>
    /// On-screen notices, drawn with the engine's immediate GUI from an object of their own: the
    /// extraction notice while the loading screen waits, and the outcome once the main menu is up.
    /// </summary>
    internal static class StatusNotices
    {
        private const string ExtractionText = "Reminiscence is extracting MT1 music. The first start takes a while.";
        private static NoticeView _view;
        /// <summary>
        /// Latches at the first call, so the menu message is shown once a session.
        /// </summary>
        private static bool _watching;

        /// <summary>
        /// Also called on each loading-screen poll, so the notice comes back if anything cleared it.
        /// </summary>
        public static void ShowExtraction()
        {
            View().Text = ExtractionText;
        }

        public static void HideExtraction()
        {
            if (_view != null && _view.Text == ExtractionText)
            {
                _view.Text = null;
            }
        }

        /// <summary>
        /// Waits on host until the game's main menu is up and the install outcome is final, then
        /// shows MusicInstaller.MenuMessage.
        /// </summary>
        public static void WatchForMainMenu(MonoBehaviour host)
        {
            if (_watching)
            {
                return;
            }

            _watching = true;
            host.StartCoroutine(ShowOnMainMenu());
        }

        private static IEnumerator ShowOnMainMenu()
        {
            Type menuType = AccessTools.TypeByName("MainMenuScreen");
            while (menuType == null || UnityEngine.Object.FindObjectOfType(menuType) == null || !MusicInstaller.ReadyToReport)
            {
                yield return null;
            }

            View().Text = MusicInstaller.MenuMessage();
        }

        private static NoticeView View()
        {
            if (_view == null)
            {
                _view = new GameObject("Reminiscence notices").AddComponent<NoticeView>();
            }

            return _view;
        }

        private sealed class NoticeView : MonoBehaviour
        {
            public string Text;

            private void OnGUI()
            {
                if (!string.IsNullOrEmpty(Text))
                {
                    GUI.Label(new Rect(20f, 20f, 600f, 40f), Text);
                }
            }
        }
    }
}
