/*
 * Counts how often each action string and each scope string is recorded, in two static
 * dictionaries shared across the process, adding one per call.
 */
namespace Garberia.UnityCodeAssist.ProjectData
{
    using System.Collections.Generic;

    public static class AnalyticsComment2GPT
    {
        public static readonly Dictionary<string, int> _actions = new Dictionary<string, int>();
        public static readonly Dictionary<string, int> _scopes = new Dictionary<string, int>();

        public static void AddAction(string action)
        {
            _actions.TryGetValue(action, out var c);
            _actions[action] = c + 1;
        }
        public static void AddScope(string scope)
        {
            _scopes.TryGetValue(scope, out var c);
            _scopes[scope] = c + 1;
        }
        /// <summary>
        /// Design events are counted in the action dictionary, so a design event and an action with
        /// the same string add to one shared count.
        /// </summary>
        public static void AddDesignEvent(string designEvent)
        {
            _actions.TryGetValue(designEvent, out var c);
            _actions[designEvent] = c + 1;
        }
    }
}
