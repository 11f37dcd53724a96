// Engine stand-in (not Unity): the one scene the player starts; the client builds everything in code.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal int m_handle;
        public string name => m_handle != 0 ? SceneManager.FirstSceneName : null;
        public int buildIndex => m_handle != 0 ? 0 : -1;
        public bool isLoaded => m_handle != 0 && SceneManager.s_loaded;
        public bool IsValid() => m_handle != 0;

        /// <summary>The scene's top-level objects (those kept across loads live in another scene).</summary>
        public GameObject[] GetRootGameObjects()
        {
            var l = new List<GameObject>();
            if (IsValid())
                foreach (var go in EngineHost.AllGameObjects())
                    if (go.transform.m_parent == null && !go.m_dontDestroy) l.Add(go);
            return l.ToArray();
        }
    }

    public static class SceneManager
    {
        internal const string FirstSceneName = "Main";
        internal static bool s_loaded;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene { m_handle = 1 };

        /// <summary>The player calls this once, when the first scene has loaded (between BeforeSceneLoad and AfterSceneLoad).</summary>
        public static void RaiseFirstSceneLoaded()
        {
            s_loaded = true;
            sceneLoaded?.Invoke(GetActiveScene(), LoadSceneMode.Single);
        }
    }
}
