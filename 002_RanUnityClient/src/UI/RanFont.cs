using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>
    /// The font every text of the client asks for: the first of the system fonts that carry Thai,
    /// made once and shared. Null when the system has none, and each caller then takes its own
    /// fallback.
    /// </summary>
    public static class RanFont
    {
        // Same list the PC patcher draws its status with.
        static readonly string[] Names = { "Leelawadee UI", "Leelawadee", "Tahoma", "Segoe UI", "Arial" };
        static Font main;
        static bool failed;

        public static Font Main
        {
            get
            {
                // Tried once. A font destroyed since compares equal to null and is made again.
                if (main == null && !failed)
                {
                    try { main = Font.CreateDynamicFontFromOSFont(Names, 16); }
                    catch (System.Exception e) { Debug.LogWarning("[font] " + e.Message); main = null; }
                    failed = main is null;
                }
                return main;
            }
        }
    }
}
