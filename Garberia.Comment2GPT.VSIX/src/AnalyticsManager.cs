/*
 * Drives the GameAnalytics SDK through two static flags: isInitialized for one-time SDK setup and
 * isActive for an open session. Start runs only when analytics is enabled in VSSettings; it
 * initializes the SDK if needed and then opens a session. End sends the action and scope counts
 * held by AnalyticsComment2GPT as design events, closes the session, and shuts the SDK down only
 * when keepAlive is false. GUI events are sent only while a session is open and analytics is
 * enabled.
 */
using Garberia.UnityCodeAssist.ProjectData;
using Serilog;
using System;

namespace Garberia.Comment2GPT.VSIX
{
    static class AnalyticsManager
    {
        static bool isInitialized;
        static bool isActive;

        /// <summary>
        /// Automatically creates a session if there is none
        /// </summary>
        public static void Start()
        {
            if (!VSSettings.Instance.IsAnalyticEnabled)
                return;

            StartAux();
            StartSession();
        }

        /// <summary>
        /// Runs regardless of the analytics setting. With the default keepAlive the SDK stays
        /// initialized, so a later Start only opens a new session.
        /// </summary>
        public static void End(bool keepAlive = true)
        {
            EndSession();

            if (!keepAlive)
                QuitAux();
        }

        public static void OnGuiEvent(string guiElement)
        {
            Log.Debug(guiElement);

            if (!isActive)
                return;

            if (!VSSettings.Instance.IsAnalyticEnabled)
                return;

            GameAnalyticsSDK.Net.GameAnalytics.AddDesignEvent("Gui:" + guiElement);
        }

        static void Flush()
        {
            if (!VSSettings.Instance.IsAnalyticEnabled)
                return;

            Log.Debug("Flushing analytics");

            foreach (var action in AnalyticsComment2GPT._actions)
                GameAnalyticsSDK.Net.GameAnalytics.AddDesignEvent("Action:" + action.Key, action.Value);

            foreach (var scope in AnalyticsComment2GPT._scopes)
                GameAnalyticsSDK.Net.GameAnalytics.AddDesignEvent("Scope:" + scope.Key, scope.Value);
        }

        static void StartAux()
        {
            if (isInitialized)
                return;

            GameAnalyticsSDK.Net.GameAnalytics.ConfigureBuild("1.4.2");

            GameAnalyticsSDK.Net.GameAnalytics.Initialize("YOUR_GAME_KEY", "YOUR_SECRET_KEY");

            isInitialized = true;
        }

        static void QuitAux()
        {
            if (!isInitialized)
                return;

            GameAnalyticsSDK.Net.GameAnalytics.OnQuit();

            isInitialized = false;
        }

        static void StartSession()
        {
            if (isActive)
                return;

            GameAnalyticsSDK.Net.GameAnalytics.StartSession();

            isActive = true;
        }

        static void EndSession()
        {
            if (!isActive)
                return;

            // Flush comes before EndSession so the accumulated counts land in the session being
            // closed; Flush itself sends nothing when analytics is disabled.
            Flush();

            GameAnalyticsSDK.Net.GameAnalytics.EndSession();

            isActive = false;
        }

    }
}
