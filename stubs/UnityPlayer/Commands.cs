// Stand-in for the engine's player (not Unity): the commands that stand in for the screen, keyboard, mouse and touch.
using System;
using System.Globalization;

namespace UnityPlayer
{
    static class Commands
    {
        public static void Run(string line, ref int framesLeft, ref double waitUntil, double now)
        {
            var parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string arg1 = parts.Length > 1 ? parts[1] : null, arg2 = parts.Length > 2 ? parts[2] : null;
            switch (parts[0])
            {
                case "frames":
                    framesLeft = Math.Max(1, int.Parse(arg1 ?? "1", CultureInfo.InvariantCulture));
                    break;
                case "wait":
                    waitUntil = now + double.Parse(arg1 ?? "1", CultureInfo.InvariantCulture);
                    Console.WriteLine("ok wait");
                    break;
                case "log":
                    foreach (var l in UnityEngine.Debug.TakeLines()) Console.WriteLine("log: " + l);
                    Console.WriteLine("ok log");
                    break;
                case "dump": case "click": case "press": case "clicktext": case "tap": case "type": case "submit": case "key": case "hold":
                    UiCommands.Run(parts[0], line.Substring(parts[0].Length));
                    break;
                case "quit":
                    UnityEngine.EngineHost.Quit();
                    break;
                default:
                    Console.WriteLine("player: unknown command " + parts[0]);
                    break;
            }
        }
    }
}
