// Stand-in for Prime31's Flurry analytics plug-in: sends nothing, keeps the events it was given.
using System.Collections.Generic;

namespace Prime31
{
    public static class FlurryAnalytics
    {
        public static readonly List<KeyValuePair<string, Dictionary<string, string>>> loggedEvents = new List<KeyValuePair<string, Dictionary<string, string>>>();
        public static readonly List<string> endedEvents = new List<string>();

        /// <summary>
        /// isTimed is ignored here, while Prime31's plug-in starts a timed event.
        /// </summary>
        public static void logEvent(string eventName, Dictionary<string, string> parameters, bool isTimed)
        {
            loggedEvents.Add(new KeyValuePair<string, Dictionary<string, string>>(eventName, parameters));
        }

        public static void endTimedEvent(string eventName) { endedEvents.Add(eventName); }
    }
}
