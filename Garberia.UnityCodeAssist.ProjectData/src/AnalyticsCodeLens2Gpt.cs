/*
 * Keeps a running count of how many times each design event string is recorded, in one static
 * dictionary shared across the process.
 */
namespace Garberia.UnityCodeAssist.ProjectData
{
    using System.Collections.Generic;

    public static class AnalyticsCodeLens2Gpt
    {
        public static readonly Dictionary<string, int> _designEvents = new Dictionary<string, int>();

        public static void AddDesignEvent(string designEvent)
        {
            // A missing key leaves c at zero, so the first call for an event stores 1.
            _designEvents.TryGetValue(designEvent, out var c);
            _designEvents[designEvent] = c + 1;
        }
    }
}
