// Stand-in for UnityEngine's object model (Unity is the host and is not rebuilt here):
// Object, GameObject, Component, Behaviour, MonoBehaviour, Transform and RectTransform.
// Rotation is kept about the z axis only, the one axis the game turns things on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class SerializeField : Attribute { }
    public class HideInInspector : Attribute { }

    public class Object
    {
        internal bool destroyed;
        string objectName = "";

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a GameObject can be cloned: a component passed as the original fails the cast,
            // whereas Unity clones its GameObject and returns the matching component of the clone.
            return (T)(Object)Cloner.Clone((GameObject)(Object)original);
        }

        public static void Destroy(Object obj)
        {
            if (!(obj is null)) Loop.destroyQueue.Add(obj);
        }

        internal virtual void DestroyNow() { destroyed = true; }

        /// <summary>The live, active objects of the scene (no prefab assets).</summary>
        internal static IEnumerable<GameObject> FindScene()
        {
            return Loop.SceneObjects().Where(go => go.activeInHierarchy);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool isAsset;
        public string tag = "Untagged";

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            Loop.objects.Add(this);
            Transform t = componentTypes.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.gameObject = this;
            components.Add(t);
            foreach (Type type in componentTypes)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return activeSelfValue; } }
        public bool activeInHierarchy
        {
            get { return activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        internal bool IsAsset { get { return isAsset || (transform.parent != null && transform.parent.gameObject.IsAsset); } }

        public void SetActive(bool value)
        {
            activeSelfValue = value;
            if (value) Loop.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            Cloner.FillEmptyFields(c);
            components.Add(c);
            if (c is MonoBehaviour mb)
            {
                Loop.behaviours.Add(mb);
                Loop.AwakeTree(this);
            }
            return c;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(c => !((Component)(object)c).destroyed); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default(T);
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in transform.children)
            {
                found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default(T);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            return go;
        }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToList())
                foreach (GameObject go in child.gameObject.Tree()) yield return go;
        }

        internal override void DestroyNow()
        {
            foreach (GameObject go in Tree().ToList())
            {
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().Where(b => b.awoken && !b.destroyed).ToList())
                    Loop.Call(mb, "OnDestroy");
                foreach (Component c in go.components) c.destroyed = true;
                go.destroyed = true;
            }
            if (transform.parent != null) transform.parent.children.Remove(transform);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        [NonSerialized] public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        internal override void DestroyNow()
        {
            if (this is MonoBehaviour mb && mb.awoken) Loop.Call(mb, "OnDestroy");
            destroyed = true;
        }
    }

    public class MeshRenderer : Component { }

    public class Behaviour : Component
    {
        [SerializeField] bool enabledValue = true;
        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }
        public bool isActiveAndEnabled { get { return enabledValue && !destroyed && gameObject.activeInHierarchy; } }
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal object waitFor;
        internal int yieldedFrame;
        internal float resumeTime;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = Loop.FindMethod(GetType(), methodName);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }

        /// <summary>
        /// The coroutine starts and takes its first step even on an inactive GameObject, whereas
        /// Unity logs an error and starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine co = new Coroutine { routine = routine };
            coroutines.Add(co);
            Loop.Step(this, co);
            return co;
        }

        public void StopAllCoroutines() { coroutines.Clear(); }

        public static void print(object message) { Debug.Log(message); }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Vector3 localEulerAngles;

        public Transform parent { get { return parentValue; } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public IEnumerator GetEnumerator() { return children.ToList().GetEnumerator(); }

        float WorldAngle { get { return localEulerAngles.z + (parentValue == null ? 0f : parentValue.WorldAngle); } }

        public Vector3 lossyScale
        {
            get { return parentValue == null ? localScale : Vector3.Scale(localScale, parentValue.lossyScale); }
        }

        public Vector3 position
        {
            get { return parentValue == null ? localPosition : parentValue.TransformPoint(localPosition); }
            set { localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value); }
        }

        public Vector3 eulerAngles
        {
            // The x and y angles are local only and just z is combined up the parent chain,
            // whereas Unity composes all three.
            get { return new Vector3(localEulerAngles.x, localEulerAngles.y, Mathf.Repeat(WorldAngle, 360f)); }
            set { localEulerAngles = new Vector3(value.x, value.y, value.z - (parentValue == null ? 0f : parentValue.WorldAngle)); }
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            return position + Vector3.RotateZ(Vector3.Scale(p, lossyScale), WorldAngle);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale;
            Vector3 r = Vector3.RotateZ(p - position, -WorldAngle);
            return new Vector3(r.x / s.x, r.y / s.y, r.z / s.z);
        }

        public void Rotate(Vector3 eulers) { localEulerAngles += eulers; }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPos = position, worldScale = lossyScale;
            float worldAngle = WorldAngle;
            if (parentValue != null) parentValue.children.Remove(this);
            parentValue = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPos;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(worldScale.x / ps.x, worldScale.y / ps.y, worldScale.z / ps.z);
                localEulerAngles.z = worldAngle - (newParent == null ? 0f : newParent.WorldAngle);
            }
            if (newParent != null && gameObject.activeInHierarchy) Loop.AwakeTree(gameObject);
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part && !c.destroyed);
                if (current == null) return null;
            }
            return current;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;

        /// <summary>
        /// The pivot is always the centre, whereas Unity's rect starts at minus pivot times size,
        /// which matches this only for a pivot of (0.5, 0.5).
        /// </summary>
        public Rect rect { get { return new Rect(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y); } }

        public Vector2 anchoredPosition
        {
            // This is the same as localPosition here, whereas in Unity it is measured from the
            // anchors' reference point, so the two differ once anchors or pivot are moved.
            get { return new Vector2(localPosition.x, localPosition.y); }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
    }
}
