/*
 * Wraps the GameAnalytics SDK behind two static flags, so that SDK setup and the session each
 * start or end once per change of state. Start runs only when analytics is enabled in settings: it
 * sets up the SDK if needed and then opens a session. End closes the session after flushing the
 * design events collected in AnalyticsCodeLens2Gpt, and it shuts the SDK down only when keepAlive
 * is false. OnGuiEvent always logs the element, but sends it as a "Gui:"-prefixed design event
 * only while a session is open and analytics is enabled.
 */
using Garberia.UnityCodeAssist.ProjectData;
using Serilog;

namespace Garberia.CodeLens2Gpt.Vsix
{
    internal static class AnalyticsManager
    {
        /// <summary>
        /// True from SDK setup until OnQuit, so a Start after End(keepAlive: true) reuses the SDK
        /// and does not set it up again.
        /// </summary>
        private static bool isInitialized = false;
        /// <summary>
        /// True while a session is open; OnGuiEvent and EndSession check it so nothing is sent or
        /// ended outside a session.
        /// </summary>
        private static bool isActive = false;

        public static void Start()
        {
            if (VSSettings.Instance.IsAnalyticEnabled == false)
                return;

            StartAux();
            StartSession();
        }

        public static void End(bool keepAlive = true)
        {
            EndSession();
            if (keepAlive == false)
            {
                QuitAux();
            }
        }

        public static void OnGuiEvent(string guiElement)
        {
            Log.Debug(guiElement);

            if (isActive == false)
                return;

            if (VSSettings.Instance.IsAnalyticEnabled == false)
                return;
            GameAnalyticsSDK.Net.GameAnalytics.AddDesignEvent("Gui:" + guiElement);
        }

        private static void Flush()
        {
            if (VSSettings.Instance.IsAnalyticEnabled == false)
                return;

            Log.Debug("Flushing analytics");
            foreach (var item in AnalyticsCodeLens2Gpt._designEvents)
            {
                GameAnalyticsSDK.Net.GameAnalytics.AddDesignEvent(item.Key, item.Value);
            }
        }

        private static void StartAux()
        {
            if (isInitialized)
                return;
            GameAnalyticsSDK.Net.GameAnalytics.ConfigureBuild("1.1.1");
            GameAnalyticsSDK.Net.GameAnalytics.Initialize("GAME_KEY_PLACEHOLDER", "GAME_SECRET_PLACEHOLDER");
            isInitialized = true;
        }

        private static void QuitAux()
        {
            if (isInitialized == false)
                return;
            GameAnalyticsSDK.Net.GameAnalytics.OnQuit();
            isInitialized = false;
        }

        private static void StartSession()
        {
            if (isActive)
                return;
            GameAnalyticsSDK.Net.GameAnalytics.StartSession();
            isActive = true;
        }

        private static void EndSession()
        {
            if (isActive == false)
                return;
            // Flush runs before EndSession so the collected events are added while the session is
            // still open.
            Flush();
            GameAnalyticsSDK.Net.GameAnalytics.EndSession();
            isActive = false;
        }
    }
}
