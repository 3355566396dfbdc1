// Stand-in for the Spine runtime (Spine, Spine.Unity): the skeleton art is missing, so each named
// animation plays for a fixed length. Tracks raise Start on their first update and Complete at
// each end (each loop when looping); events are raised after the update pass, so handlers may
// clear and set tracks.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Spine
{
    public delegate void TrackEntryDelegate(TrackEntry trackEntry);

    public class Animation
    {
        public string Name;
        public float Duration;
    }

    public class TrackEntry
    {
        public Animation Animation;
        public bool Loop;
        public float TrackTime;
        internal bool started;
        public event TrackEntryDelegate Start;
        public event TrackEntryDelegate Complete;
        internal void OnStart() { Start?.Invoke(this); }
        internal void OnComplete() { Complete?.Invoke(this); }
    }

    public class ExposedList<T>
    {
        public T[] Items = new T[1];
    }

    public class Skeleton
    {
        /// <summary>
        /// The body is empty because there are no bones or slots, whereas Spine's SetToSetupPose
        /// resets every bone and slot to its setup pose.
        /// </summary>
        public void SetToSetupPose() { }
    }

    public class AnimationState
    {
        public const float AnimationLength = 0.5f;
        public ExposedList<TrackEntry> Tracks = new ExposedList<TrackEntry>();
        public event TrackEntryDelegate Start;

        public TrackEntry GetCurrent(int trackIndex) { return trackIndex < Tracks.Items.Length ? Tracks.Items[trackIndex] : null; }

        public void ClearTracks() { Array.Clear(Tracks.Items, 0, Tracks.Items.Length); }

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            if (trackIndex >= Tracks.Items.Length) Array.Resize(ref Tracks.Items, trackIndex + 1);
            // Any name is accepted and lasts AnimationLength seconds, whereas Spine's SetAnimation
            // looks the name up in the skeleton data and throws when it is not found.
            TrackEntry entry = new TrackEntry { Animation = new Animation { Name = animationName, Duration = AnimationLength }, Loop = loop };
            Tracks.Items[trackIndex] = entry;
            return entry;
        }

        public void Update(float delta)
        {
            List<(TrackEntry, bool)> raised = new List<(TrackEntry, bool)>();
            foreach (TrackEntry entry in Tracks.Items)
            {
                if (entry == null) continue;
                if (!entry.started)
                {
                    entry.started = true;
                    raised.Add((entry, false));
                }
                float duration = entry.Animation.Duration, before = entry.TrackTime;
                entry.TrackTime += delta;
                bool ended = entry.Loop ? Math.Floor(entry.TrackTime / duration) > Math.Floor(before / duration) : before < duration && entry.TrackTime >= duration;
                if (ended && delta > 0) raised.Add((entry, true));
            }
            foreach ((TrackEntry entry, bool complete) in raised)
            {
                if (complete) entry.OnComplete();
                else { entry.OnStart(); Start?.Invoke(entry); }
            }
        }
    }
}

namespace Spine.Unity
{
    public class SpineAnimation : Attribute { }

    public class SkeletonAnimation : MonoBehaviour
    {
        [NonSerialized] public Spine.AnimationState state = new Spine.AnimationState();
        [NonSerialized] public Skeleton skeleton = new Skeleton();

        public Spine.AnimationState AnimationState { get { return state; } }

        public void Update(float deltaTime) { state.Update(deltaTime); }

        void Update() { Update(Time.deltaTime); }
    }
}
