// Engine stand-in (not Unity): the application's folders and its log event; the player sets the folders.
using System;
using System.IO;

namespace UnityEngine
{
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

        public static void Quit() => EngineHost.Quit();
        public static void Quit(int exitCode) => EngineHost.Quit();
    }
}
