// Stand-in for Unity's scene management (UnityEngine.SceneManagement.Scene, SceneManager): scenes are
// names that are loaded or not; the game's sectors switch them with SetLoaded.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }

        internal Scene(string name) { this.name = name; }

        // A scene is valid exactly while it is loaded.
        public bool IsValid() { return name != null && SceneManager.loaded.Contains(name); }
        public bool isLoaded => IsValid();
    }

    public static class SceneManager
    {
        internal static readonly HashSet<string> loaded = new HashSet<string> { "Main" };

        public static Scene GetSceneByName(string name) { return new Scene(name); }

        public static void SetLoaded(string name, bool isLoaded)
        {
            if (isLoaded) loaded.Add(name);
            else loaded.Remove(name);
        }

        // The start of a run: only the main scene is loaded.
        internal static void Clear()
        {
            loaded.Clear();
            loaded.Add("Main");
        }
    }
}
