// Stand-in for MelonLoader, the host that loads the mod into the game: the MelonMod lifecycle,
// the melon registry, a console logger, MelonPreferences that read and write the cfg file,
// MelonEnvironment, and the IL2CPP asset bundle API. MelonHost plays MelonLoader's own part:
// it loads the mod's assembly, creates its melon and drives it frame by frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MelonLoader
{
    /// <summary>
    /// Plays MelonLoader's host for the example. MelonHost.Start must come first, because
    /// LoadScene, Run and Quit call hooks only on a registered melon, and Unregister silences all
    /// of them. LoadScene unloads the old scene even with no melon, then calls OnSceneWasLoaded
    /// before OnSceneWasInitialized. Each Run frame advances the engine before OnUpdate.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }
    }

    public abstract class MelonBase
    {
        public MelonAssembly MelonAssembly { get; internal set; }
        public MelonInfoAttribute Info { get; internal set; }
        public bool Registered { get; internal set; }

        public void Unregister(string reason = null)
        {
            if (!Registered) return;
            Registered = false;
            MelonLogger.Error($"[{Info?.Name}] unregistered: {reason}");
        }
    }

    public abstract class MelonMod : MelonBase
    {
        public Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public sealed class MelonAssembly
    {
        internal static readonly List<MelonBase> Melons = new();
        public Assembly Assembly { get; internal set; }
        public static T FindMelonInstance<T>() where T : MelonBase => Melons.OfType<T>().FirstOrDefault();
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Lines are stamped with the simulated Time.time here, where MelonLoader prints the
        /// wall-clock time and the melon's name.
        /// </summary>
        private static void Write(string level, string message) =>
            Console.WriteLine($"[{Time.time,7:0.00}] {level}{message}");
        public static void Msg(string message) => Write("", message);
        public static void Warning(string message) => Write("[WARNING] ", message);
        public static void Error(string message) => Write("[ERROR] ", message);
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>A category of entries saved to its file as "[Category]" then "Name = value" lines.</summary>
    public class MelonPreferences_Category
    {
        private readonly List<(string Id, string Description, Func<string> Read)> _entries = new();
        private readonly Dictionary<string, string> _loaded = new();
        public string Identifier { get; internal set; }
        public string FilePath { get; private set; }

        public void SetFilePath(string filePath)
        {
            FilePath = filePath;
            _loaded.Clear();
            if (!File.Exists(filePath)) return;
            string section = null;
            foreach (string raw in File.ReadAllLines(filePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (section == Identifier && line.Contains('=') && !line.StartsWith("#"))
                    _loaded[line[..line.IndexOf('=')].Trim()] = line[(line.IndexOf('=') + 1)..].Trim().Trim('"');
            }
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (_loaded.TryGetValue(identifier, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
                catch (FormatException) { MelonLogger.Warning($"{identifier} = '{text}' in {FilePath} is not a {typeof(T).Name}; using {default_value}."); }
            }
            _entries.Add((identifier, description, () => entry.Value is bool b ? (b ? "true" : "false") : Convert.ToString(entry.Value, CultureInfo.InvariantCulture)));
            return entry;
        }

        public void SaveToFile(bool printmsg = true)
        {
            var sb = new StringBuilder().AppendLine($"[{Identifier}]");
            foreach (var (id, description, read) in _entries)
            {
                if (!string.IsNullOrEmpty(description)) sb.AppendLine("# " + description);
                sb.AppendLine($"{id} = {read()}");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, sb.ToString());
            if (printmsg) MelonLogger.Msg($"Saved preferences to {FilePath}");
        }
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// A category made here has no file until SetFilePath is called, unlike MelonLoader, which
        /// keeps categories in UserData/MelonPreferences.cfg by default.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null) =>
            new() { Identifier = identifier };
    }

    /// <summary>An asset bundle. The stand-in reads a text table of contents (one asset path per
    /// line, optionally followed by a tab and a clip length in seconds); each asset loads as a
    /// blank object of the asked type.</summary>
    public class Il2CppAssetBundle
    {
        private readonly Dictionary<string, float> _assets;
        private readonly Dictionary<string, UnityEngine.Object> _loaded = new();
        internal Il2CppAssetBundle(Dictionary<string, float> assets) { _assets = assets; }

        public Il2CppStringArray GetAllAssetNames() => new(_assets.Keys.ToArray());

        public T LoadAsset<T>(string name) where T : UnityEngine.Object
        {
            if (!_assets.TryGetValue(name, out float length)) return null;
            if (_loaded.TryGetValue(name, out var cached)) return cached as T;
            string file = Path.GetFileNameWithoutExtension(name);
            UnityEngine.Object asset = typeof(T) == typeof(GameObject) ? new GameObject(file, false)
                : typeof(T) == typeof(AudioClip) ? new AudioClip { length = length }
                : Activator.CreateInstance<T>();
            asset.name = file;
            _loaded[name] = asset;
            return (T)asset;
        }
    }

    public static class Il2CppAssetBundleManager
    {
        public static Il2CppAssetBundle LoadFromMemory(byte[] binary)
        {
            var assets = new Dictionary<string, float>();
            foreach (string raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] parts = line.Split('\t');
                assets[parts[0]] = parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : 0f;
            }
            return assets.Count == 0 ? null : new Il2CppAssetBundle(assets);
        }
    }

    /// <summary>
    /// MelonLoader's own part: loads a mod assembly, creates the melon its MelonInfo names, and
    /// calls its hooks - initialisation, scene loads, one OnUpdate per engine frame, and quit.
    /// </summary>
    public static class MelonHost
    {
        public static MelonMod Mod { get; private set; }

        public static MelonMod Start(string modAssemblyName, string userDataDirectory)
        {
            Utils.MelonEnvironment.UserDataDirectory = userDataDirectory;
            Directory.CreateDirectory(userDataDirectory);
            var assembly = Assembly.Load(modAssemblyName);
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.Info = info;
            mod.MelonAssembly = new MelonAssembly { Assembly = assembly };
            mod.HarmonyInstance = new Harmony($"{info.Author}.{info.Name}");
            mod.Registered = true;
            MelonAssembly.Melons.Add(mod);
            Mod = mod;
            MelonLogger.Msg($"Melon loaded: {info.Name} v{info.Version} by {info.Author}");
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>Unloads the current scene (if any) and loads a new, empty one for the world to fill.</summary>
        public static void LoadScene(int buildIndex, string sceneName)
        {
            Engine.UnloadScene();
            if (Mod is not { Registered: true }) return;
            Mod.OnSceneWasLoaded(buildIndex, sceneName);
            Mod.OnSceneWasInitialized(buildIndex, sceneName);
        }

        /// <summary>Runs frames of the given length until the simulated seconds have passed.</summary>
        public static void Run(float seconds, float frameTime = 0.05f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frameTime)
            {
                Engine.Frame(frameTime);
                if (Mod is { Registered: true }) Mod.OnUpdate();
            }
        }

        public static void Quit()
        {
            if (Mod is { Registered: true }) Mod.OnApplicationQuit();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; internal set; }
    }
}
