// Stand-in for UnityEngine's camera, physics raycasts, sprites, textures and particle systems.
// Nothing is drawn: the orthographic camera only maps screen and world points, the textures hold
// pixels, and a raycast finds the nearest sphere collider.
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;

        public static Camera main
        {
            get
            {
                return AllCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");
            }
        }

        internal static System.Collections.Generic.IEnumerable<Camera> AllCameras
        {
            get { return Object.FindScene().SelectMany(go => go.components.OfType<Camera>()).Where(c => c.isActiveAndEnabled); }
        }

        float UnitsPerPixel { get { return orthographicSize * 2f / Screen.height; } }

        public Vector3 ScreenToWorldPoint(Vector3 screen)
        {
            Vector3 offset = new Vector3((screen.x - Screen.width / 2f) * UnitsPerPixel, (screen.y - Screen.height / 2f) * UnitsPerPixel, 0);
            Vector3 world = transform.position + Vector3.RotateZ(offset, transform.eulerAngles.z);
            world.z = transform.position.z + screen.z;
            return world;
        }

        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 offset = Vector3.RotateZ(world - transform.position, -transform.eulerAngles.z);
            return new Vector3(offset.x / UnitsPerPixel + Screen.width / 2f, offset.y / UnitsPerPixel + Screen.height / 2f, world.z - transform.position.z);
        }

        /// <summary>
        /// The ray starts at the camera's own depth and always points along world +z; Unity starts
        /// it on the camera's near clip plane and points it along the camera's forward axis.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 screen)
        {
            return new Ray(ScreenToWorldPoint(new Vector3(screen.x, screen.y, 0)), new Vector3(0, 0, 1));
        }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public class Collider : Component
    {
        [SerializeField] bool enabledValue = true;
        public bool enabled { get { return enabledValue; } set { enabledValue = value; } }
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
    }

    public static class Physics
    {
        /// <summary>The nearest enabled sphere collider of an active object along the ray (direction of unit length).</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit)
        {
            hit = new RaycastHit { distance = float.MaxValue };
            // Only sphere colliders are tested here, and every layer counts; Unity's Raycast tests
            // colliders of every shape and, by default, skips the Ignore Raycast layer.
            foreach (SphereCollider sphere in Object.FindScene().SelectMany(go => go.components.OfType<SphereCollider>()))
            {
                if (!sphere.enabled || sphere.destroyed) continue;
                Vector3 s = sphere.transform.lossyScale;
                float radius = sphere.radius * System.Math.Max(System.Math.Abs(s.x), System.Math.Max(System.Math.Abs(s.y), System.Math.Abs(s.z)));
                Vector3 toCenter = sphere.transform.position - ray.origin;
                float along = toCenter.x * ray.direction.x + toCenter.y * ray.direction.y + toCenter.z * ray.direction.z;
                float missSquared = toCenter.magnitude * toCenter.magnitude - along * along;
                if (missSquared > radius * radius) continue;
                float distance = along - (float)System.Math.Sqrt(radius * radius - missSquared);
                if (distance >= 0 && distance < hit.distance) hit = new RaycastHit { collider = sphere, distance = distance };
            }
            return hit.collider != null;
        }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = Enumerable.Repeat(Color.white, width * height).ToArray();
        }

        /// <summary>Clamps to the edge, as a texture's default wrap mode does.</summary>
        public Color GetPixel(int x, int y)
        {
            x = System.Math.Clamp(x, 0, width - 1);
            y = System.Math.Clamp(y, 0, height - 1);
            return pixels[y * width + x];
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        /// <summary>
        /// Create allocates nothing and always reports success, and Release frees nothing; in Unity
        /// they create and free the texture on the graphics device.
        /// </summary>
        public bool Create() { return true; }
        public void Release() { }
    }

    public class Sprite : Object { }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
    }

    public class ParticleSystem : Component
    {
        public struct MainModule
        {
            public bool loop;
            public float duration;
        }

        public MainModule main;
    }
}
