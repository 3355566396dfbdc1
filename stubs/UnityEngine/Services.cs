// Stand-in for UnityEngine's services: Time, Input, Screen, Application, PlayerPrefs, Resources, Debug.
// Input is set by the host for one frame; PlayerPrefs live in a file under persistentDataPath;
// Resources are read from the Resources folder beside the assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount;
        public static float timeScale = 1f;
        public static float deltaTime;
        public static float time;

        internal static void Reset() { frameCount = 0; timeScale = 1f; deltaTime = 0f; time = 0f; }
        internal static void Advance()
        {
            deltaTime = Loop.FrameTime * timeScale;
            time += deltaTime;
        }
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public enum KeyCode { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Space, Escape, Return }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, FaceUp, FaceDown }

    public struct Touch
    {
        public int fingerId;
        public Vector2 position;
        public TouchPhase phase;
    }

    public static class Input
    {
        public static Vector3 mousePosition;
        public static bool mouseDown, mouseHeld, mouseUp;
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static DeviceOrientation deviceOrientation = DeviceOrientation.LandscapeLeft;
        /// <summary>
        /// No touch is ever reported: the array is always empty and the count is always 0, where
        /// Unity lists the touches on the screen.
        /// </summary>
        public static Touch[] touches { get { return new Touch[0]; } }
        public static int touchCount { get { return 0; } }

        /// <summary>
        /// Only button 0 can be pressed here, so buttons 1 and 2 always read false, unlike Unity,
        /// which reports every mouse button.
        /// </summary>
        public static bool GetMouseButtonDown(int button) { return button == 0 && mouseDown; }
        public static bool GetMouseButton(int button) { return button == 0 && mouseHeld; }
        public static bool GetMouseButtonUp(int button) { return button == 0 && mouseUp; }
        public static bool GetKeyDown(KeyCode key) { return keysDown.Contains(key); }

        /// <summary>Input lasts one frame: the loop clears it after each.</summary>
        internal static void Clear()
        {
            mouseDown = mouseHeld = mouseUp = false;
            keysDown.Clear();
        }
    }

    public static class Screen
    {
        public static int width = 1280;
        public static int height = 720;
    }

    public static class Application
    {
        public static string persistentDataPath = Path.Combine(Path.GetTempPath(), "Squeelings");

        public delegate void AdvertisingIdentifierCallback(string advertisingId, bool trackingEnabled, string errorMsg);

        /// <summary>Answers with an id made from this machine, as a device would give its advertising id.</summary>
        public static bool RequestAdvertisingIdentifierAsync(AdvertisingIdentifierCallback callback)
        {
            byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName));
            callback(new Guid(hash.Take(16).ToArray()).ToString(), false, "");
            return true;
        }
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, int> values;
        static string loadedFrom;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

        static Dictionary<string, int> Values
        {
            get
            {
                if (values == null || loadedFrom != FilePath) Reload();
                return values;
            }
        }

        internal static void Reload()
        {
            loadedFrom = FilePath;
            values = new Dictionary<string, int>();
            if (File.Exists(FilePath))
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    string[] parts = line.Split('=');
                    values[parts[0]] = int.Parse(parts[1]);
                }
        }

        public static int GetInt(string key, int defaultValue = 0) { return Values.TryGetValue(key, out int v) ? v : defaultValue; }
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteAll() { Values.Clear(); }

        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "=" + p.Value));
        }
    }

    public class TextAsset : Object
    {
        public string text;
        public byte[] bytes;
        public override string ToString() { return text; }
    }

    public static class Resources
    {
        public static string folder = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>
        /// Any file that matches becomes a TextAsset with its bytes and their UTF-8 text, whatever
        /// it holds; Unity returns the type the asset was imported as, such as a Texture2D, and a
        /// null when the asset is missing.
        /// </summary>
        public static Object Load(string path)
        {
            string dir = Path.Combine(folder, Path.GetDirectoryName(path));
            if (!Directory.Exists(dir)) return null;
            string file = Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault();
            if (file == null) return null;
            byte[] bytes = File.ReadAllBytes(file);
            return new TextAsset { name = Path.GetFileName(path), bytes = bytes, text = System.Text.Encoding.UTF8.GetString(bytes) };
        }
    }

    public static class Debug
    {
        /// <summary>Where the console goes (the host: standard error; tests may hold it).</summary>
        public static TextWriter console = Console.Error;

        public static void Log(object message) { console.WriteLine(message); }
        public static void LogException(Exception exception) { console.WriteLine("Exception: " + exception); }
    }
}
