// Stand-in for the Unity engine: Time, Application, Screen, SystemInfo, Input, QualitySettings and PlayerPrefs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        private static double unscaledTime;
        private static double scaledTime;

        public static int frameCount { get; private set; }

        public static float deltaTime { get; private set; }

        public static float unscaledDeltaTime { get; private set; }

        public static float timeScale { get; set; } = 1f;

        private const float maximumDeltaTime = 1f / 3f;

        public static float time => (float)scaledTime;

        public static double unscaledTimeAsDouble => unscaledTime;

        public static double realtimeSinceStartupAsDouble => StandInPlayer.Clock.Elapsed.TotalSeconds;

        internal static void BeginFrame(double elapsed)
        {
            frameCount++;
            unscaledDeltaTime = (float)elapsed;
            unscaledTime += elapsed;
            deltaTime = Math.Min((float)elapsed, maximumDeltaTime) * timeScale;
            scaledTime += deltaTime;
        }
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        internal static string productNameValue = "Product";
        internal static string companyNameValue = "Company";
        internal static string versionValue = "0.1.0";
        internal static string buildGUIDValue = "00000000000000000000000000000000";
        internal static string dataPathValue = AppContext.BaseDirectory.TrimEnd('/');
        internal static string persistentDataPathValue;
        internal static string temporaryCachePathValue;
        internal static string streamingAssetsPathValue;
        internal static bool isPlayingValue = true;

        public static event Func<bool> wantsToQuit;

        public static event Action quitting;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        // Raised by the player log for every line, on the thread that logged it.
        public static event LogCallback logMessageReceivedThreaded;

        internal static void RaiseLogMessage(string condition, string stackTrace, LogType type)
        {
            logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
        }

        public static string productName => productNameValue;

        public static string companyName => companyNameValue;

        public static string version => versionValue;

        public static string buildGUID => buildGUIDValue;

        public static string dataPath => dataPathValue;

        public static string persistentDataPath => persistentDataPathValue ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), companyNameValue, productNameValue);

        public static string temporaryCachePath => temporaryCachePathValue ?? Path.Combine(Path.GetTempPath(), companyNameValue, productNameValue);

        public static string streamingAssetsPath => streamingAssetsPathValue ?? Path.Combine(dataPathValue, "StreamingAssets");

        /// <summary>
        /// This is always OSXPlayer in this stub, while Unity reports the platform the player
        /// actually runs on, as SystemInfo does for the OS family below.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.OSXPlayer;

        public static bool isEditor => false;

        public static bool isPlaying => isPlayingValue;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// This stub only records and prints the URL, while Unity asks the operating system to open
        /// it.
        /// </summary>
        public static void OpenURL(string url)
        {
            StandInPlayer.OpenedUrls.Add(url);
            Console.WriteLine($"[browser] open {url}");
        }

        public static void Quit()
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> handler in wantsToQuit.GetInvocationList())
                {
                    if (!handler())
                    {
                        return;
                    }
                }
            }
            StandInPlayer.QuitRequested = true;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;

        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public RefreshRate refreshRateRatio { get; set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1440;

        public static int height { get; private set; } = 900;

        /// <summary>
        /// The refresh rate is fixed at 60 Hz in this stub, while Unity reports the display's own
        /// rate.
        /// </summary>
        public static Resolution currentResolution => new Resolution
        {
            width = width,
            height = height,
            refreshRateRatio = new RefreshRate { numerator = 60, denominator = 1 },
        };

        /// <summary>
        /// The size applies at once and fullscreen is ignored in this stub, while Unity applies the
        /// switch, fullscreen mode included, when the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public enum OperatingSystemFamily
    {
        Other = 0,
        MacOSX = 1,
        Windows = 2,
        Linux = 3,
    }

    public static class SystemInfo
    {
        public static OperatingSystemFamily operatingSystemFamily => OperatingSystemFamily.MacOSX;
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        Mouse0 = 323,
        Mouse1 = 324,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressedSinceFrame = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressedThisFrame = new HashSet<KeyCode>();

        public static Vector3 mousePosition { get; private set; }

        public static bool GetKey(KeyCode key) => held.Contains(key) || pressedThisFrame.Contains(key);

        public static bool GetKeyDown(KeyCode key) => pressedThisFrame.Contains(key);

        /// <summary>Stand-in: the start presses (down) or releases a key; a press shows in GetKeyDown during the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key))
            {
                pressedSinceFrame.Add(key);
            }
            else if (!down)
            {
                held.Remove(key);
            }
        }

        /// <summary>Stand-in: the start moves the mouse (screen pixels, origin bottom-left).</summary>
        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        internal static void BeginFrame()
        {
            pressedThisFrame.Clear();
            pressedThisFrame.UnionWith(pressedSinceFrame);
            pressedSinceFrame.Clear();
        }
    }

    public static class PlayerPrefs
    {
        private sealed class Store
        {
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> Floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }

        private static Store store;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Store Data
        {
            get
            {
                if (store == null)
                {
                    store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store();
                }
                return store;
            }
        }

        public static bool HasKey(string key) => Data.Ints.ContainsKey(key) || Data.Floats.ContainsKey(key) || Data.Strings.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            Data.Ints.Remove(key);
            Data.Floats.Remove(key);
            Data.Strings.Remove(key);
        }

        public static int GetInt(string key, int defaultValue = 0) => Data.Ints.TryGetValue(key, out int v) ? v : defaultValue;

        public static float GetFloat(string key, float defaultValue = 0f) => Data.Floats.TryGetValue(key, out float v) ? v : defaultValue;

        public static string GetString(string key, string defaultValue = "") => Data.Strings.TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetInt(string key, int value)
        {
            DeleteKey(key);
            Data.Ints[key] = value;
        }

        public static void SetFloat(string key, float value)
        {
            DeleteKey(key);
            Data.Floats[key] = value;
        }

        public static void SetString(string key, string value)
        {
            DeleteKey(key);
            Data.Strings[key] = value;
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Data, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
