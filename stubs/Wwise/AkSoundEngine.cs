// Stand-in for the Wwise sound engine (AkSoundEngine): plays nothing, keeps what it was told.
using System.Collections.Generic;
using UnityEngine;

public enum AkActionOnEventType { AkActionOnEventType_Stop, AkActionOnEventType_Pause, AkActionOnEventType_Resume }

public static class AkSoundEngine
{
    public static readonly Dictionary<string, string> states = new Dictionary<string, string>();
    public static readonly Dictionary<string, string> switches = new Dictionary<string, string>();
    public static readonly List<string> events = new List<string>();

    /// <summary>
    /// The playing id returned is the list's new length, so it is never 0, which Wwise returns on
    /// failure.
    /// </summary>
    public static uint PostEvent(string eventName, GameObject gameObject)
    {
        events.Add(eventName);
        return (uint)events.Count;
    }

    public static void SetState(string stateGroup, string state) { states[stateGroup] = state; }

    public static void SetSwitch(string switchGroup, string switchState, GameObject gameObject) { switches[switchGroup] = switchState; }

    public static void ExecuteActionOnEvent(string eventName, AkActionOnEventType actionType) { events.Add(actionType + ":" + eventName); }
}
