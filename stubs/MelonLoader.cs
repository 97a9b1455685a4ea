// Stand-in for the MelonLoader mod loader. This is not MelonLoader's code: it holds only the members
// this project calls (mod base class, assembly attributes, console logger, preferences file), written
// from the callers. Preferences are kept in UserData/MelonPreferences.cfg as TOML through Tomlet.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; Version = version; Author = author; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }
    }

    // One console line per call, with the level in front, e.g. "[Warning] [GangBeastsAI] ...".
    public static class MelonLogger
    {
        public static void Msg(string msg) => Console.WriteLine("[Msg] " + msg);
        public static void Warning(string msg) => Console.WriteLine("[Warning] " + msg);
        public static void Error(string msg) => Console.WriteLine("[Error] " + msg);
    }

    public static class MelonPreferences
    {
        public const string DefaultFilePath = "UserData/MelonPreferences.cfg";
        internal static string FilePath = DefaultFilePath;
        // Tables read from the file, by category identifier; null until the file is first read.
        internal static Dictionary<string, TomlTable> FileTables;
        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();

        // For the host: forgets every category in memory and reads the given file (if it exists).
        public static void Load(string filePath = DefaultFilePath)
        {
            _categories.Clear();
            FilePath = filePath;
            FileTables = new Dictionary<string, TomlTable>();
            if (!File.Exists(filePath)) return;
            TomlDocument doc = TomlParser.ParseFile(filePath);
            foreach (var kv in doc.Entries)
                if (kv.Value is TomlTable t) FileTables[kv.Key] = t;
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            if (FileTables == null) Load(FilePath);
            foreach (var c in _categories) if (c.Identifier == identifier) return c;
            var cat = new MelonPreferences_Category(identifier);
            _categories.Add(cat);
            return cat;
        }

        // Writes every category in memory to the file.
        public static void Save()
        {
            TomlDocument doc = TomlDocument.CreateEmpty();
            foreach (var c in _categories) doc.PutValue(c.Identifier, c.ToTable());
            string dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        internal abstract TomlValue ToToml();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        internal MelonPreferences_Entry(string identifier, T defaultValue, TomlValue saved)
        {
            Identifier = identifier; Value = defaultValue;
            if (saved == null) return;
            // A saved value that does not fit the type (e.g. an enum name that no longer exists) leaves the default.
            try { Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), saved.StringValue) : (T)TomletMain.To(typeof(T), saved); } catch { }
        }
        // Enums are stored by member name; a float goes through its shortest text so 1.23f is written 1.23, not 1.2300000190734863.
        internal override TomlValue ToToml() => typeof(T).IsEnum ? new TomlString(Value.ToString())
            : Value is float f ? new TomlDouble(double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
            : TomletMain.ValueFrom(typeof(T), Value);
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        private readonly List<MelonPreferences_Entry> _entries = new List<MelonPreferences_Entry>();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            foreach (var e in _entries) if (e.Identifier == identifier) return (MelonPreferences_Entry<T>)e;
            TomlValue saved = null;
            if (MelonPreferences.FileTables != null && MelonPreferences.FileTables.TryGetValue(Identifier, out TomlTable t)) t.TryGetValue(identifier, out saved);
            var entry = new MelonPreferences_Entry<T>(identifier, default_value, saved);
            _entries.Add(entry);
            return entry;
        }

        // The stand-in keeps one file for all categories, so this writes the whole file.
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();

        internal TomlTable ToTable()
        {
            var table = new TomlTable { ForceNoInline = true };
            foreach (var e in _entries) table.PutValue(e.Identifier, e.ToToml());
            return table;
        }
    }
}
