// Stands in for the Unity engine (UnityEngine): asset bundles read from placeholder files (BUNDLES.md) and text assets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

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

    // A bundle file is a placeholder in the text format of BUNDLES.md: one asset a line at column 0
    // ("Type Name [member=value ...]"), and under a GameObject, two spaces a level, its components
    // ("+ Type [member=value ...]") and children ("Name [@ x y z] [member=value ...]").
    public sealed class AssetBundle : Object
    {
        private static readonly List<AssetBundle> s_loaded = new List<AssetBundle>();
        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        private string m_path;
        private readonly List<Entry> m_entries = new List<Entry>();

        private sealed class Entry
        {
            internal string[] Tokens;
            internal Type Type;
            internal string Name;
            internal int Line;
            internal readonly List<(int Depth, string[] Tokens, int Line)> Body = new List<(int, string[], int)>();
            internal Object Built;
        }

        private AssetBundle() { }

        // A missing file gives null, as does a file already open, as in the engine.
        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            foreach (AssetBundle b in s_loaded)
                if (b.m_path == path) return null;
            var bundle = new AssetBundle { m_path = path, name = Path.GetFileName(path) };
            bundle.Read(File.ReadAllLines(path));
            s_loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => s_loaded.ToArray();

        /// <summary>
        /// Unity reads built bundle data, but this stub reads the placeholder text. It skips blank
        /// lines and lines starting with '#', drops indented lines that come before the first
        /// asset, and halves the indent to get the depth, so three spaces count as depth 1.
        /// </summary>
        private void Read(string[] lines)
        {
            Entry current = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].TrimEnd();
                string body = line.TrimStart();
                if (body.Length == 0 || body[0] == '#') continue;
                int indent = line.Length - body.Length;
                string[] tokens = Tokenize(body);
                if (indent == 0)
                {
                    current = new Entry { Tokens = tokens, Type = FindType(tokens[0]), Name = tokens.Length > 1 ? tokens[1] : "", Line = i + 1 };
                    if (current.Type == null) Warn(i + 1, "unknown asset type '" + tokens[0] + "'");
                    m_entries.Add(current);
                }
                else if (current != null) current.Body.Add((indent / 2, tokens, i + 1));
            }
        }

        private static string[] Tokenize(string text)
        {
            var tokens = new List<string>();
            var token = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in text)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) tokens.Add(token.ToString());
                    token.Clear();
                    any = false;
                }
                else { token.Append(c); any = true; }
            }
            if (any) tokens.Add(token.ToString());
            return tokens.ToArray();
        }

        // By full or short name across the loaded assemblies; the engine's own type wins a tie.
        private static Type FindType(string typeName)
        {
            if (s_types.TryGetValue(typeName, out Type found)) return found;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (Type t in types)
                {
                    if (t == null || !typeof(Object).IsAssignableFrom(t) || (t.FullName != typeName && t.Name != typeName)) continue;
                    if (found == null || t.FullName == typeName || t.Assembly == typeof(Object).Assembly && found.FullName != typeName) found = t;
                }
            }
            if (found != null) s_types[typeName] = found;
            return found;
        }

        private void Warn(int line, string what) => Debug.LogWarning(name + ":" + line + ": " + what);

        // An asset answers to its name or path, or to the path's file name without extension, in any case.
        private static bool Matches(Entry e, string assetName)
        {
            if (string.Equals(e.Name, assetName, StringComparison.OrdinalIgnoreCase)) return true;
            int slash = e.Name.LastIndexOf('/');
            if (slash < 0) return false;
            string file = e.Name.Substring(slash + 1);
            int dot = file.LastIndexOf('.');
            return string.Equals(dot > 0 ? file.Substring(0, dot) : file, assetName, StringComparison.OrdinalIgnoreCase);
        }

        public T LoadAsset<T>(string name) where T : Object => (T)Find(name, typeof(T));

        private Object Find(string assetName, Type type)
        {
            foreach (Entry e in m_entries)
                if (e.Type != null && type.IsAssignableFrom(e.Type) && Matches(e, assetName)) return Build(e);
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Entry e in m_entries)
                if (e.Type != null && typeof(T).IsAssignableFrom(e.Type)) list.Add((T)Build(e));
            return list.ToArray();
        }

        public string[] GetAllAssetNames()
        {
            var names = new List<string>();
            foreach (Entry e in m_entries) names.Add(e.Name.ToLowerInvariant());
            return names.ToArray();
        }

        // Built once, on first load, and the same object after, as the engine keeps a loaded asset.
        private Object Build(Entry e)
        {
            if (e.Built != null) return e.Built;
            if (e.Type == typeof(GameObject))
            {
                var root = new GameObject(e.Name);
                root.m_asset = true;
                e.Built = root;
                SetMembers(root, e.Tokens, 2, e.Line);
                var parents = new List<GameObject> { root };
                foreach (var (depth, tokens, line) in e.Body)
                {
                    if (depth < 1 || depth > parents.Count) { Warn(line, "indented too far"); continue; }
                    GameObject parent = parents[depth - 1];
                    if (tokens[0] == "+")
                    {
                        Type ct = tokens.Length > 1 ? FindType(tokens[1]) : null;
                        if (ct == null || !typeof(Component).IsAssignableFrom(ct)) { Warn(line, "unknown component '" + (tokens.Length > 1 ? tokens[1] : "") + "'"); continue; }
                        SetMembers(parent.AddComponent(ct), tokens, 2, line);
                        continue;
                    }
                    var child = new GameObject(tokens[0]);
                    child.transform.SetParent(parent.transform, false);
                    int next = 1;
                    if (tokens.Length >= 5 && tokens[1] == "@")
                    {
                        child.transform.localPosition = (Vector3)ParseValue(tokens[2] + "," + tokens[3] + "," + tokens[4], typeof(Vector3), line);
                        next = 5;
                    }
                    SetMembers(child, tokens, next, line);
                    if (parents.Count > depth) parents.RemoveRange(depth, parents.Count - depth);
                    parents.Add(child);
                }
                return root;
            }
            Object asset = typeof(ScriptableObject).IsAssignableFrom(e.Type) ? ScriptableObject.CreateInstance(e.Type) : Create(e.Type);
            asset.name = e.Name;
            e.Built = asset;
            SetMembers(asset, e.Tokens, 2, e.Line);
            return asset;
        }

        // With the parameterless constructor where there is one, else the first that takes its defaults.
        private static Object Create(Type type)
        {
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return (Object)Activator.CreateInstance(type, true);
            foreach (ConstructorInfo c in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                ParameterInfo[] ps = c.GetParameters();
                var args = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) args[i] = ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null;
                try { return (Object)c.Invoke(args); }
                catch (TargetInvocationException) { }
            }
            throw new MissingMethodException(type.FullName + " has no constructor the bundle reader can call");
        }

        // member=value: a field, a property (public or not) or an auto-property's backing field.
        private void SetMembers(object target, string[] tokens, int from, int line)
        {
            for (int i = from; i < tokens.Length; i++)
            {
                int eq = tokens[i].IndexOf('=');
                if (eq <= 0) { Warn(line, "'" + tokens[i] + "' is not member=value"); continue; }
                string member = tokens[i].Substring(0, eq), text = tokens[i].Substring(eq + 1);
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                bool set = false;
                for (Type t = target.GetType(); t != null && !set; t = t.BaseType)
                {
                    FieldInfo f = t.GetField(member, all) ?? t.GetField("<" + member + ">k__BackingField", all);
                    PropertyInfo p = f == null ? t.GetProperty(member, all) : null;
                    if (f != null) { f.SetValue(target, ParseValue(text, f.FieldType, line)); set = true; }
                    else if (p != null && p.GetSetMethod(true) != null) { p.SetValue(target, ParseValue(text, p.PropertyType, line)); set = true; }
                }
                if (!set) Warn(line, target.GetType().Name + " has no settable member '" + member + "'");
            }
        }

        private object ParseValue(string text, Type type, int line)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type.IsPrimitive) return Convert.ChangeType(double.Parse(text, inv), type, inv);
            if (type.IsArray)
            {
                string[] parts = text.Length == 0 ? new string[0] : text.Split(',');
                Array array = Array.CreateInstance(type.GetElementType(), parts.Length);
                for (int i = 0; i < parts.Length; i++) array.SetValue(ParseValue(parts[i], type.GetElementType(), line), i);
                return array;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                bool component = typeof(Component).IsAssignableFrom(type);
                Object asset = Find(text, component ? typeof(GameObject) : type);
                if (asset == null) Warn(line, "no " + type.Name + " asset named '" + text + "' in the bundle");
                // Unity stores component references directly. Here the text names a GameObject
                // asset, which is found or built first, and the member gets that object's
                // component of the member's type.
                return component ? (asset as GameObject)?.GetComponent(type) : asset;
            }
            // A value type from its numbers: a constructor of that many floats, or of Vector3s (Bounds: centre, size).
            string[] numbers = text.Split(',');
            var floats = new float[numbers.Length];
            for (int i = 0; i < numbers.Length; i++) floats[i] = float.Parse(numbers[i], inv);
            foreach (ConstructorInfo c in type.GetConstructors())
            {
                ParameterInfo[] ps = c.GetParameters();
                if (ps.Length == floats.Length && Array.TrueForAll(ps, p => p.ParameterType == typeof(float)))
                    return c.Invoke(Array.ConvertAll(floats, f => (object)f));
                if (ps.Length * 3 == floats.Length && Array.TrueForAll(ps, p => p.ParameterType == typeof(Vector3)))
                {
                    var args = new object[ps.Length];
                    for (int i = 0; i < ps.Length; i++) args[i] = new Vector3(floats[3 * i], floats[3 * i + 1], floats[3 * i + 2]);
                    return c.Invoke(args);
                }
            }
            throw new FormatException(name + ":" + line + ": cannot read '" + text + "' as " + type.Name);
        }

        // true also destroys what was loaded from the bundle, as in the engine.
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Entry e in m_entries)
                    if (e.Built != null) DestroyImmediate(e.Built);
            s_loaded.Remove(this);
            DestroyImmediate(this);
        }
    }
}
