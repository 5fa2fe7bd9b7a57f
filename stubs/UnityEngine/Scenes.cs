// Stand-in for the Unity engine's scene manager; the host loads scenes through Engine.LoadScene.
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name, int handle)
        {
            this.name = name;
            this.handle = handle;
        }

        public string name { get; }
        public int handle { get; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => _active;

        internal static void SetActive(Scene scene) => _active = scene;
        /// <summary>
        /// Always reports LoadSceneMode.Single, whereas Unity passes the mode the scene was
        /// actually loaded with.
        /// </summary>
        internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);

        internal static void ClearHandlers()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
            _active = default;
        }
    }
}
