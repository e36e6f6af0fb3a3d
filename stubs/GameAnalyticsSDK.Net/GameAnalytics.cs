// Stand-in for the GameAnalytics SDK and its service (not served here): keeps the session state
// and the design events handed to it while a session is open, instead of sending them.
using System.Collections.Generic;

namespace GameAnalyticsSDK.Net
{
    public static class GameAnalytics
    {
        public static string Build { get; private set; }
        public static bool IsInitialized { get; private set; }
        public static bool IsSessionActive { get; private set; }
        public static int InitializeCount { get; private set; }
        public static List<(string eventId, double? value)> DesignEvents { get; } = new List<(string, double?)>();

        public static void ConfigureBuild(string build)
        {
            Build = build;
        }

        public static void Initialize(string gameKey, string secretKey)
        {
            IsInitialized = !string.IsNullOrEmpty(gameKey) && !string.IsNullOrEmpty(secretKey);
            InitializeCount++;
        }

        public static void StartSession()
        {
            if (!IsInitialized || IsSessionActive)
                return;
            IsSessionActive = true;
        }

        public static void EndSession()
        {
            IsSessionActive = false;
        }

        public static void OnQuit()
        {
            EndSession();
            IsInitialized = false;
        }

        public static void AddDesignEvent(string eventId) => Add(eventId, null);

        public static void AddDesignEvent(string eventId, double value) => Add(eventId, value);

        static void Add(string eventId, double? value)
        {
            // Events outside a session are not kept, as the service would drop them.
            if (IsSessionActive)
                DesignEvents.Add((eventId, value));
        }
    }
}
