// Stand-in for UnityEngine's runtime services: Camera (perspective projection to the screen),
// Screen, Time, Application, QualitySettings, SystemInfo, Debug, PlayerPrefs (a JSON file under
// the persistent data path), JsonUtility (public fields) and UnityEngine.Profiling.Profiler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// Time moves only through Advance, one step per call. Application, Time and PlayerPrefs hold
    /// process-wide state that their Reset methods clear. Camera projects through Screen's size,
    /// and the rest return fixed values or ones read from the operating system and runtime.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>Pixels from the bottom-left corner; z is the distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float focal = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float aspect = (float)Screen.width / Screen.height;
            float x = local.x * focal / aspect / local.z;
            float y = local.y * focal / local.z;
            return new Vector3((x + 1f) * 0.5f * Screen.width, (y + 1f) * 0.5f * Screen.height, local.z);
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // The new size applies at once here, while Unity applies a resolution change only when
            // the current frame has ended.
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        /// <summary>
        /// Real time here is the sum of the frame steps, so it stands still between frames, unlike
        /// Unity, where it follows the wall clock.
        /// </summary>
        public static double realtimeSinceStartupAsDouble => unscaledTimeAsDouble;
        public static float realtimeSinceStartup => (float)unscaledTimeAsDouble;

        internal static void Advance(double seconds)
        {
            frameCount++;
            unscaledDeltaTime = (float)seconds;
            unscaledTimeAsDouble += seconds;
        }

        internal static void Reset()
        {
            frameCount = 0;
            unscaledDeltaTime = 0f;
            unscaledTimeAsDouble = 0d;
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
        WebGLPlayer = 17
    }

    public static class Application
    {
        /// <summary>Environment variable that moves the persistent data path (tests keep PlayerPrefs apart this way).</summary>
        internal const string PersistentDataPathVariable = "REALM_PERSISTENT_DATA_PATH";

        public static bool isPlaying => true;
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string unityVersion => "stand-in";
        public static string version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0";

        /// <summary>Set by Quit: the player stops after the current frame and exits with this code.</summary>
        internal static int? quitCode { get; private set; }

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static string persistentDataPath =>
            Environment.GetEnvironmentVariable(PersistentDataPathVariable) is string path && path.Length > 0
                ? path
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NORREDOR", "Realm");

        public static void Quit(int exitCode = 0) => quitCode ??= exitCode;

        internal static void Reset()
        {
            quitCode = null;
            runInBackground = false;
            targetFrameRate = -1;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class SystemInfo
    {
        public static string deviceModel => RuntimeInformation.OSDescription + " " + RuntimeInformation.ProcessArchitecture;

        /// <summary>Nothing is drawn: the graphics device is the null device.</summary>
        public static string graphicsDeviceName => "Null Device";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, int> values;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        private static Dictionary<string, int> Values => values ??= File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FilePath))
            : new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out int value) ? value : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value;

        /// <summary>
        /// In this stub values reach the file only through Save, while Unity also writes
        /// PlayerPrefs when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Values));
        }

        /// <summary>Forgets unsaved values; the next read loads the file again, as a new run does.</summary>
        internal static void Reset() => values = null;
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions Options = Create(false);
        private static readonly JsonSerializerOptions Pretty = Create(true);

        public static string ToJson(object obj, bool prettyPrint = false) =>
            obj == null ? string.Empty : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Options);

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try
            {
                return JsonSerializer.Deserialize<T>(json, Options);
            }
            catch (JsonException exception)
            {
                throw new ArgumentException("JSON parse error: " + exception.Message, exception);
            }
        }

        /// <summary>Fields only, as the engine's serializer: properties are left out.</summary>
        private static JsonSerializerOptions Create(bool indented)
        {
            var resolver = new DefaultJsonTypeInfoResolver();
            resolver.Modifiers.Add(info =>
            {
                if (info.Kind != JsonTypeInfoKind.Object) return;
                for (int i = info.Properties.Count - 1; i >= 0; i--)
                {
                    if (info.Properties[i].AttributeProvider is PropertyInfo) info.Properties.RemoveAt(i);
                }
            });
            // IncludeFields adds public fields only, so private fields marked SerializeField are
            // left out, unlike Unity's JsonUtility, which writes them.
            return new JsonSerializerOptions { IncludeFields = true, WriteIndented = indented, TypeInfoResolver = resolver };
        }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static long GetTotalAllocatedMemoryLong() => Environment.WorkingSet;
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);
    }
}
