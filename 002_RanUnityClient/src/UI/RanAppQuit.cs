using UnityEngine;

namespace RanUnityClient.UI
{
    /// <summary>Leaves the game from a gate the player chose not to pass.</summary>
    public static class RanAppQuit
    {
        public static void Quit()
        {
            Debug.Log("[app] ผู้เล่นเลือกออกจากเกม");
            // Settings written this session reach the disk before the process goes.
            PlayerPrefs.Save();
            Application.Quit();
        }
    }
}
