// Stand-in for the Unity engine's scene management and events, with only the members that the plugin
// and the game stand-in use.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() { return name != null; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        /// <summary>The scene loaded last; objects created from then on belong to it.</summary>
        internal static Scene loaded;

        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            loaded = new Scene { name = sceneName };
            if (sceneLoaded != null) sceneLoaded(loaded, LoadSceneMode.Single);
        }
    }
}
