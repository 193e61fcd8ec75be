// Stands in for the Unity engine (UnityEngine): asset bundles and text assets; a bundle file holds nothing the stand-in can read.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }

        public string text { get; }
    }

    public static class Resources
    {
        // Live objects of the type, inactive and hidden ones included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>(true);
    }

    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private string m_path;

        private AssetBundle() { }

        // A missing file gives null, as in the engine; a present one opens as a bundle with no assets.
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            foreach (AssetBundle b in s_loaded)
                if (b.m_path == path) return null;
            var bundle = new AssetBundle { m_path = path, name = Path.GetFileName(path) };
            s_loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.ToArray();

        public T LoadAsset<T>(string name) where T : Object => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
        public string[] GetAllAssetNames() => new string[0];

        public void Unload(bool unloadAllLoadedObjects)
        {
            s_loaded.Remove(this);
            DestroyImmediate(this);
        }
    }
}
