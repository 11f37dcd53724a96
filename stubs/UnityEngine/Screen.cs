// Engine stand-in (not Unity): the screen's size, modes and orientation; the player sets the display.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5 }
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public override string ToString() => width + " x " + height;
    }

    public sealed class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => Screen.s_displayWidth;
        public int systemHeight => Screen.s_displayHeight;
    }

    public static class Screen
    {
        internal static int s_displayWidth = 1920, s_displayHeight = 1080;
        /// <summary>
        /// A fixed list of modes, not queried from the monitor as Unity does.
        /// </summary>
        static readonly (int w, int h)[] s_modes = { (800, 600), (1024, 768), (1280, 720), (1280, 800), (1366, 768), (1440, 900), (1600, 900), (1680, 1050), (1920, 1080), (1920, 1200), (2560, 1440), (3840, 2160) };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static float dpi { get; private set; } = 96f;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
        public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
        public static Rect safeArea => new Rect(0, 0, width, height);
        public static Resolution currentResolution => new Resolution { width = s_displayWidth, height = s_displayHeight };

        /// <summary>The display's modes, smallest first, up to and including its own size.</summary>
        public static Resolution[] resolutions
        {
            get
            {
                var l = new List<Resolution>();
                foreach (var (w, h) in s_modes)
                    if (w <= s_displayWidth && h <= s_displayHeight && (w != s_displayWidth || h != s_displayHeight)) l.Add(new Resolution { width = w, height = h });
                l.Add(currentResolution);
                return l.ToArray();
            }
        }

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            // Takes effect at once here, whereas Unity applies the new size at the end of the
            // current frame.
            Screen.width = Math.Max(1, width);
            Screen.height = Math.Max(1, height);
            fullScreenMode = fullscreenMode;
        }

        /// <summary>The player's screen: the display's size (and the window's), and its dots per inch.</summary>
        public static void SetPlayerScreen(int width, int height, float dpi = 96f)
        {
            s_displayWidth = Math.Max(1, width);
            s_displayHeight = Math.Max(1, height);
            Screen.dpi = dpi;
            SetResolution(s_displayWidth, s_displayHeight, fullScreenMode);
        }
    }
}
