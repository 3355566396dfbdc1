// Stand-in for LeanTween: moves and rotations that run over their time on the engine's scaled clock,
// with delay and ease, and call back when they arrive.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum LeanTweenType { linear, easeOutCirc }

public class LTDescr
{
    internal Func<float> from;
    internal Action<float> apply;
    internal float start, to, time, delay, elapsed;
    internal bool begun;
    internal LeanTweenType ease = LeanTweenType.linear;
    internal Action onComplete;

    public LTDescr setEase(LeanTweenType easeType) { ease = easeType; return this; }
    public LTDescr setDelay(float seconds) { delay = seconds; return this; }
    public LTDescr setOnComplete(Action callback) { onComplete = callback; return this; }

    /// <summary>Advances the tween; true once it has arrived.</summary>
    internal bool Advance(float deltaTime)
    {
        if (delay > 0f)
        {
            delay -= deltaTime;
            return false;
        }
        if (!begun)
        {
            begun = true;
            start = from();
        }
        else elapsed += deltaTime;
        float t = time <= 0f ? 1f : Math.Min(1f, elapsed / time);
        if (ease == LeanTweenType.easeOutCirc) t = (float)Math.Sqrt(1f - (t - 1f) * (t - 1f));
        apply(start + (to - start) * t);
        if (time > 0f && elapsed < time) return false;
        onComplete?.Invoke();
        return true;
    }
}

public static class LeanTween
{
    static List<LTDescr> tweens = new List<LTDescr>();
    static bool hooked;

    static LTDescr Add(Func<float> from, Action<float> apply, float to, float time)
    {
        if (!hooked || !Loop.HasTick(Tick))
        {
            hooked = true;
            tweens = new List<LTDescr>();
            Loop.Tick += Tick;
        }
        LTDescr tween = new LTDescr { from = from, apply = apply, to = to, time = time };
        tweens.Add(tween);
        return tween;
    }

    static void Tick()
    {
        foreach (LTDescr tween in tweens.ToArray())
            if (tween.Advance(Time.deltaTime)) tweens.Remove(tween);
    }

    static Vector3 With(Vector3 v, int axis, float value)
    {
        if (axis == 0) v.x = value; else if (axis == 1) v.y = value; else v.z = value;
        return v;
    }

    static float Get(Vector3 v, int axis) { return axis == 0 ? v.x : axis == 1 ? v.y : v.z; }

    static LTDescr Move(Transform t, int axis, bool local, float to, float time)
    {
        return Add(() => Get(local ? t.localPosition : t.position, axis),
            v => { if (local) t.localPosition = With(t.localPosition, axis, v); else t.position = With(t.position, axis, v); }, to, time);
    }

    public static LTDescr moveX(GameObject go, float to, float time) { return Move(go.transform, 0, false, to, time); }
    public static LTDescr moveY(GameObject go, float to, float time) { return Move(go.transform, 1, false, to, time); }
    public static LTDescr moveLocalX(GameObject go, float to, float time) { return Move(go.transform, 0, true, to, time); }
    public static LTDescr moveLocalY(GameObject go, float to, float time) { return Move(go.transform, 1, true, to, time); }

    /// <summary>On a RectTransform, moves its anchored position.</summary>
    public static LTDescr moveX(RectTransform rect, float to, float time) { return Move(rect, 0, true, to, time); }

    /// <summary>
    /// Only the z angle is tweened and to.x and to.y are ignored, whereas LeanTween's rotate turns
    /// all three Euler angles toward the target.
    /// </summary>
    public static LTDescr rotate(GameObject go, Vector3 to, float time)
    {
        Transform t = go.transform;
        return Add(() => t.eulerAngles.z, v => t.eulerAngles = new Vector3(t.eulerAngles.x, t.eulerAngles.y, v), to.z, time);
    }
}
