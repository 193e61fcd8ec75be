// Stands in for the Unity engine (UnityEngine.SceneManagement): one loaded scene holding the in-memory objects.
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene
    {
        internal int m_Handle;
        internal string m_Name;

        public int handle => m_Handle;
        public string name => m_Name;
        public bool IsValid() => m_Handle != 0;

        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        /// <summary>
        /// The active scene is fixed here, unlike Unity, where it follows loading.
        /// </summary>
        private static Scene s_active = new Scene { m_Handle = 1, m_Name = "SampleScene" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_active;
    }
}
