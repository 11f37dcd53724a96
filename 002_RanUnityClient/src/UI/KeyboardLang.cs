using System;
using System.Runtime.InteropServices;

namespace RanUnityClient.UI
{
    /// <summary>
    /// The state of the player's keyboard, for the wrong-password hint: 1 yes, 0 no, -1 when the
    /// system cannot tell (every platform but Windows).
    /// </summary>
    public static class KeyboardLang
    {
        const int LangThai = 0x041E;
        const int VkCapital = 0x14;

        [DllImport("user32.dll")] static extern IntPtr GetKeyboardLayout(uint thread);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, IntPtr process);
        [DllImport("user32.dll")] static extern short GetKeyState(int key);

        /// <summary>1 when the input language of the focused window is Thai.</summary>
        public static int Current()
        {
            if (!OperatingSystem.IsWindows()) return -1;
            try
            {
                // The layout belongs to the thread of the window in front, which is the game's own.
                uint thread = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                return ((long)GetKeyboardLayout(thread) & 0xFFFF) == LangThai ? 1 : 0;
            }
            catch (Exception) { return -1; }
        }

        /// <summary>1 when Caps Lock is toggled on.</summary>
        public static int CapsLock()
        {
            if (!OperatingSystem.IsWindows()) return -1;
            try { return (GetKeyState(VkCapital) & 1) != 0 ? 1 : 0; }
            catch (Exception) { return -1; }
        }
    }
}
