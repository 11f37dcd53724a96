// Engine stand-in (not Unity): the application's folders and its log event; the player sets the folders.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17
    }

    public static partial class Application
    {
        static string s_persistentDataPath = Path.GetFullPath("player-data");
        static string s_dataPath;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;

        internal static void RaiseLog(string message, string stack, LogType type)
        {
            logMessageReceived?.Invoke(message, stack, type);
            logMessageReceivedThreaded?.Invoke(message, stack, type);
        }

        public static string persistentDataPath
        {
            get { Directory.CreateDirectory(s_persistentDataPath); return s_persistentDataPath; }
        }
        public static string dataPath => s_dataPath ?? Path.Combine(s_persistentDataPath, "Game_Data");

        /// <summary>The player's --data folder: persistentDataPath, with the game's data folder beside it.</summary>
        public static void SetPlayerFolders(string persistentData, string data)
        {
            s_persistentDataPath = Path.GetFullPath(persistentData);
            s_dataPath = data == null ? null : Path.GetFullPath(data);
        }

        /// <summary>Raised once when the application quits (EngineHost.Quit raises it after OnApplicationQuit).</summary>
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
        /// <summary>Never raised here: the machine does not warn of low memory as a phone does.</summary>
        public static event LowMemoryCallback lowMemory;
        public delegate void LowMemoryCallback();

        public static bool isPlaying => true;
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isMobilePlatform => false;
        /// <summary>The build's version: the client treats 2569.10.12 as its current PC build.</summary>
        public static string version => "2569.10.12";
        public static string unityVersion => "6000.0.0f1";
        public static string absoluteURL => "";
        public static string installerName => "";
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Opening a URL is logged; nothing is opened.</summary>
        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);

        public static void Quit() => EngineHost.Quit();
        public static void Quit(int exitCode) => EngineHost.Quit();
    }
}
