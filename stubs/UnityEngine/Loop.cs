// Stand-in for Unity's player loop: what the engine does each frame, driven by the host program.
// Awake when a behaviour first lives active, Start before its first Update, Update, coroutines,
// tweens and other ticks, then the destroys of the frame. Each call that throws is logged and the
// frame goes on, as in Unity. Also Instantiate's cloner (Cloner), which copies serialized fields
// the way Unity's serializer does and re-points references that lead inside the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Loop
    {
        public const float FrameTime = 1f / 60f;
        internal static List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static List<Object> destroyQueue = new List<Object>();
        internal static List<GameObject> objects = new List<GameObject>();
        static bool loading;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs after every Update of the frame (tweens hook in here).</summary>
        public static event Action Tick;

        public static bool HasTick(Action tick) { return Tick != null && Tick.GetInvocationList().Contains(tick); }

        /// <summary>Forgets every object, input and time: a fresh engine (tests build a new scene on it).</summary>
        public static void Reset()
        {
            behaviours = new List<MonoBehaviour>();
            destroyQueue = new List<Object>();
            objects = new List<GameObject>();
            Tick = null;
            Time.Reset();
            Input.Clear();
            PlayerPrefs.Reload();
        }

        /// <summary>Objects made between BeginScene and EndScene wake together, as a loaded scene does.</summary>
        public static void BeginScene() { loading = true; }

        public static void EndScene()
        {
            loading = false;
            foreach (MonoBehaviour mb in behaviours.ToList()) Wake(mb);
        }

        /// <summary>Marks an object as a prefab asset: it never wakes or updates, only its clones do.</summary>
        public static void MakeAsset(GameObject go) { go.isAsset = true; }

        /// <summary>The live objects of the scene, active or not, in the order they were made (no prefab assets).</summary>
        public static IEnumerable<GameObject> SceneObjects() { return objects.Where(go => !go.destroyed && !go.IsAsset); }

        /// <summary>
        /// No FixedUpdate, LateUpdate, OnEnable or OnDisable is ever sent here, unlike Unity's
        /// player loop; the only messages are Awake, Start, Update and OnDestroy.
        /// </summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.Advance();
            behaviours.RemoveAll(b => b.destroyed);
            List<MonoBehaviour> live = behaviours.ToList();
            foreach (MonoBehaviour mb in live)
                if (Running(mb) && mb.awoken && !mb.started)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            foreach (MonoBehaviour mb in live)
                if (Running(mb) && mb.started) Call(mb, "Update");
            foreach (MonoBehaviour mb in live)
                foreach (Coroutine co in mb.coroutines.ToList())
                    if (Running(mb) && mb.coroutines.Contains(co) && Ready(co)) Step(mb, co);
            Tick?.Invoke();
            while (destroyQueue.Count > 0)
            {
                List<Object> queue = destroyQueue;
                destroyQueue = new List<Object>();
                foreach (Object o in queue)
                    if (!o.destroyed) o.DestroyNow();
            }
            objects.RemoveAll(go => go.destroyed);
            Input.Clear();
        }

        static bool Running(MonoBehaviour mb) { return mb.isActiveAndEnabled && !mb.gameObject.IsAsset; }

        static bool Ready(Coroutine co)
        {
            if (co.yieldedFrame >= Time.frameCount) return false;
            if (co.waitFor is WaitForSeconds) return Time.time >= co.resumeTime;
            if (co.waitFor is WWW www) return www.isDone;
            // Any other yielded value, such as a nested coroutine or a WaitUntil, resumes on the
            // next frame, whereas Unity waits for the coroutine to finish or the condition to
            // hold.
            return true;
        }

        internal static void Step(MonoBehaviour mb, Coroutine co)
        {
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more)
            {
                mb.coroutines.Remove(co);
                return;
            }
            co.waitFor = co.routine.Current;
            co.yieldedFrame = Time.frameCount;
            if (co.waitFor is WaitForSeconds wait) co.resumeTime = Time.time + wait.seconds;
        }

        internal static void AwakeTree(GameObject go)
        {
            if (loading || !go.activeInHierarchy || go.IsAsset) return;
            foreach (GameObject child in go.Tree().ToList())
                foreach (MonoBehaviour mb in child.components.OfType<MonoBehaviour>().ToList()) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken || mb.destroyed || !mb.gameObject.activeInHierarchy || mb.gameObject.IsAsset) return;
            mb.awoken = true;
            Call(mb, "Awake");
        }

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = found;
        }

        internal static void Call(MonoBehaviour mb, string message)
        {
            MethodInfo m = FindMethod(mb.GetType(), message);
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original)
        {
            Dictionary<object, object> map = new Dictionary<object, object>();
            GameObject root = CloneObject(original, null, map);
            root.name = original.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in map.ToList())
                if (pair.Key is Component src && !(src is Transform))
                    CopyFields(src, (Component)pair.Value, map);
            foreach (MonoBehaviour mb in root.Tree().SelectMany(go => go.components.OfType<MonoBehaviour>()))
                Loop.behaviours.Add(mb);
            Loop.AwakeTree(root);
            return root;
        }

        static GameObject CloneObject(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            GameObject go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.activeSelfValue = src.activeSelfValue;
            go.tag = src.tag;
            Transform t = go.transform, s = src.transform;
            t.localPosition = s.localPosition;
            t.localScale = s.localScale;
            t.localEulerAngles = s.localEulerAngles;
            if (t is RectTransform rt) rt.sizeDelta = ((RectTransform)s).sizeDelta;
            t.parentValue = parent;
            if (parent != null) parent.children.Add(t);
            map[src] = go;
            map[s] = t;
            foreach (Component c in src.components.Skip(1).Where(c => !c.destroyed))
            {
                Component copy = (Component)Activator.CreateInstance(c.GetType());
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in s.children.Where(c => !c.destroyed))
                CloneObject(child.gameObject, t, map);
            return go;
        }

        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (Type t = type; t != typeof(Component) && t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && !f.IsInitOnly
                        && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !(f.FieldType.IsArray && f.FieldType.GetArrayRank() > 1))
                        yield return f;
        }

        static void CopyFields(Component src, Component copy, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType()))
                f.SetValue(copy, CopyValue(f.GetValue(src), map));
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                IList copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(CopyValue(item, map));
                return copy;
            }
            if (value is Events.UnityEventBase unityEvent) return unityEvent.CloneWith(target => map.TryGetValue(target, out object mapped) ? mapped : target);
            // Any other value, including an instance of a plain [Serializable] class, is shared
            // with the original, whereas Unity's Instantiate gives the clone its own copy of it.
            return value;
        }

        /// <summary>What Unity's serializer does for a new component: no public string, array or List left null.</summary>
        internal static void FillEmptyFields(Component c)
        {
            foreach (FieldInfo f in SerializedFields(c.GetType()))
            {
                if (f.GetValue(c) != null) continue;
                if (f.FieldType == typeof(string)) f.SetValue(c, "");
                else if (f.FieldType.IsArray) f.SetValue(c, Array.CreateInstance(f.FieldType.GetElementType(), 0));
                else if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(List<>)) f.SetValue(c, Activator.CreateInstance(f.FieldType));
            }
        }
    }
}
