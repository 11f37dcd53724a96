// Stand-in for the engine's player (not Unity): loads the client's assembly, runs its start methods in the engine's
// order, runs frames about 60 a second and reads commands (one a line) from standard input or a script.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace UnityPlayer
{
    public static class Program
    {
        const double FrameSeconds = 1.0 / 60.0;
        static readonly BlockingCollection<string> s_commands = new BlockingCollection<string>();

        public static int Main(string[] args)
        {
            string data = "player-data", gameData = null, script = null;
            var prefs = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--data": data = args[++i]; break;
                    case "--game-data": gameData = args[++i]; break;
                    case "--script": script = args[++i]; break;
                    case "--quiet": UnityEngine.Debug.EchoToConsole = false; break;
                    case "--pref":
                        var kv = args[++i]; int eq = kv.IndexOf('=');
                        if (eq <= 0) { Console.Error.WriteLine("--pref wants KEY=VALUE"); return 2; }
                        prefs.Add(new KeyValuePair<string, string>(kv.Substring(0, eq), kv.Substring(eq + 1)));
                        break;
                    case "--web":
                        var web = args[++i]; int at = web.IndexOf('=');
                        if (at <= 0) { Console.Error.WriteLine("--web wants NAME=http://127.0.0.1:PORT"); return 2; }
                        UnityEngine.Networking.UnityWebRequest.MapHost(web.Substring(0, at), web.Substring(at + 1));
                        break;
                    // A single-dash argument (and its value) is the game's own, as the engine's player leaves it:
                    // the client reads it with Environment.GetCommandLineArgs.
                    case var game when game.StartsWith("-") && !game.StartsWith("--"):
                        if (i + 1 < args.Length && !args[i + 1].StartsWith("-")) i++;
                        break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            Application.SetPlayerFolders(data, gameData);
            // A whole number is kept as an int, as the client reads its numeric settings with GetInt.
            foreach (var kv in prefs)
                if (int.TryParse(kv.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n)) PlayerPrefs.SetInt(kv.Key, n);
                else PlayerPrefs.SetString(kv.Key, kv.Value);
            PlayerPrefs.Save();

            var client = Assembly.Load("Assembly-CSharp");
            EngineHost.ClientAssembly = client;
            Console.WriteLine("player: loaded " + client.GetName().Name + " from " + client.Location);
            // A built game's data folder holds the scripts' assembly in Managed/, as the engine installs it.
            var managed = Path.Combine(Application.dataPath, "Managed", Path.GetFileName(client.Location));
            if (!File.Exists(managed)) { Directory.CreateDirectory(Path.GetDirectoryName(managed)); File.Copy(client.Location, managed); }

            StartReading(script);
            Startup.Run(client);

            var clock = System.Diagnostics.Stopwatch.StartNew();
            double next = 0;
            int framesLeft = 0; double waitUntil = 0;
            while (!EngineHost.QuitRequested)
            {
                if (framesLeft == 0 && clock.Elapsed.TotalSeconds >= waitUntil && s_commands.TryTake(out var line))
                {
                    if (line == null) break;
                    try { Commands.Run(line.Trim(), ref framesLeft, ref waitUntil, clock.Elapsed.TotalSeconds); }
                    catch (Exception e) { Console.WriteLine("player: " + e.GetType().Name + ": " + e.Message); }
                    Console.Out.Flush();
                    continue;
                }
                double now = clock.Elapsed.TotalSeconds;
                if (now < next) Thread.Sleep(TimeSpan.FromSeconds(Math.Min(next - now, FrameSeconds)));
                next = Math.Max(next + FrameSeconds, clock.Elapsed.TotalSeconds - FrameSeconds);
                EngineHost.RunFrame();
                if (framesLeft > 0 && --framesLeft == 0) { Console.WriteLine("ok frames"); Console.Out.Flush(); }
            }
            if (!EngineHost.QuitRequested) EngineHost.Quit();
            PlayerPrefs.Save();
            Console.WriteLine("player: quit");
            return 0;
        }

        static void StartReading(string script)
        {
            var t = new Thread(() =>
            {
                TextReader reader = script != null ? new StreamReader(script) : Console.In;
                string l;
                while ((l = reader.ReadLine()) != null)
                    if (l.Trim().Length > 0 && !l.TrimStart().StartsWith("#")) s_commands.Add(l);
                s_commands.Add(null);
            }) { IsBackground = true, Name = "commands" };
            t.Start();
        }
    }

    /// <summary>The engine's start order: the [RuntimeInitializeOnLoadMethod] methods, and the first scene's load between them.</summary>
    public static class Startup
    {
        static readonly RuntimeInitializeLoadType[] BeforeScene =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad,
        };

        /// <summary>
        /// Only the client assembly is scanned, whereas Unity also runs these methods from its
        /// other script assemblies, such as packages.
        /// </summary>
        public static void Run(Assembly client)
        {
            var methods = new List<(RuntimeInitializeLoadType type, MethodInfo m)>();
            Type[] types;
            try { types = client.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a) methods.Add((a.loadType, m));
            foreach (var phase in BeforeScene) Call(methods, phase);
            SceneStart.LoadFirstScene();
            Call(methods, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void Call(List<(RuntimeInitializeLoadType type, MethodInfo m)> methods, RuntimeInitializeLoadType phase)
        {
            foreach (var (type, m) in methods)
            {
                if (type != phase) continue;
                Console.WriteLine("player: " + phase + " " + m.DeclaringType.FullName + "." + m.Name);
                try { m.Invoke(null, null); }
                catch (TargetInvocationException e) { UnityEngine.Debug.LogException(e.InnerException ?? e); }
            }
        }
    }
}
