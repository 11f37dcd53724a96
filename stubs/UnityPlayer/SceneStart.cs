// Stand-in for the engine's player (not Unity): the first scene's load, which the client's start methods bracket.
namespace UnityPlayer
{
    static class SceneStart
    {
        /// <summary>The first scene is empty (the client builds everything in code); its load is announced.</summary>
        public static void LoadFirstScene() => UnityEngine.SceneManagement.SceneManager.RaiseFirstSceneLoaded();
    }
}
