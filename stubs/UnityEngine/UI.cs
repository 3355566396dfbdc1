// Stand-in for UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems and UnityEngine.SceneManagement:
// components that keep their state (texts, colours, toggles) and events that call their listeners.
// Nothing is drawn; the host reads the texts and presses the buttons.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Canvas : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        [SerializeField] protected List<Delegate> listeners = new List<Delegate>();

        /// <summary>A copy whose listeners on objects are re-pointed by map (Instantiate's use).</summary>
        internal UnityEventBase CloneWith(Func<object, object> map)
        {
            UnityEventBase copy = (UnityEventBase)Activator.CreateInstance(GetType());
            foreach (Delegate d in listeners)
                copy.listeners.Add(d.Target is Object ? Delegate.CreateDelegate(d.GetType(), map(d.Target), d.Method) : d);
            return copy;
        }

        public void RemoveAllListeners() { listeners.Clear(); }

        /// <summary>Calls each listener; one that throws is logged and the others still run, as in Unity.</summary>
        protected void Call(params object[] args)
        {
            foreach (Delegate call in listeners.ToList())
            {
                try { call.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { Call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { Call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Text : Graphic
    {
        public string text = "";
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public Sprite overrideSprite;
        /// <summary>
        /// Does nothing here; Unity resizes the image's RectTransform to the pixel size of its
        /// sprite.
        /// </summary>
        public void SetNativeSize() { }
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
        public ColorBlock colors;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] bool isOnValue;

        public bool isOn
        {
            get { return isOnValue; }
            set
            {
                if (isOnValue == value) return;
                isOnValue = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
