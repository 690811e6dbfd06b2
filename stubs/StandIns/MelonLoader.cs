/*
 * Stand-in for MelonLoader: the mod base class with its console logger, a coroutine runner that the
 * host's frames drive, preferences saved to and reloaded from a TOML file under UserData, and the
 * few utilities the mod reads. Only the members that the mod calls, plus what a host needs to run it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tomlet;
using Tomlet.Models;
using UnityEngine;
using UnityEngine.Networking;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        protected MelonMod() => LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetName().Name ?? GetType().Name);

        public MelonLogger.Instance LoggerInstance { get; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }

        public virtual void OnApplicationQuit()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        /// <summary>Writes each line to the console, tagged with the mod's name.</summary>
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterTypeInIl2Cpp : Attribute
    {
    }

    public sealed class MelonPlatformAttribute : Attribute
    {
        public enum CompatiblePlatforms { UNIVERSAL, WINDOWS_X86, WINDOWS_X64, ANDROID }
    }

    public static class MelonUtils
    {
        /// <summary>The host plays a PC game.</summary>
        public static MelonPlatformAttribute.CompatiblePlatforms CurrentPlatform => MelonPlatformAttribute.CompatiblePlatforms.WINDOWS_X64;
    }

    /// <summary>
    /// Runs coroutines as Unity does: Start steps at once up to the first yield; then null waits a
    /// frame, WaitForSeconds waits on the stand-in clock, WaitForEndOfFrame resumes at the end of the
    /// frame, a web request's operation waits until it is done, and a yielded IEnumerator runs nested.
    /// </summary>
    public static class MelonCoroutines
    {
        private static readonly List<Routine> Running = new();

        public static int Count => Running.Count;

        public static object Start(IEnumerator routine)
        {
            var started = new Routine(routine);
            Running.Add(started);
            started.Step();
            if (started.Finished)
                Running.Remove(started);
            return started;
        }

        public static void Tick(bool endOfFrame)
        {
            foreach (var routine in Running.ToList())
            {
                if (routine.Ready(endOfFrame))
                    routine.Step();
            }
            Running.RemoveAll(routine => routine.Finished);
        }

        public static void StopAll() => Running.Clear();

        private sealed class Routine
        {
            private readonly Stack<IEnumerator> _stack = new();
            private object? _waitingOn;
            private float _resumeAt;

            public Routine(IEnumerator routine) => _stack.Push(routine);

            public bool Finished => _stack.Count == 0;

            public bool Ready(bool endOfFrame) => _waitingOn switch
            {
                WaitForEndOfFrame => endOfFrame,
                _ when endOfFrame => false,
                WaitForSeconds => Time.time >= _resumeAt,
                UnityWebRequestAsyncOperation operation => operation.isDone,
                _ => true
            };

            public void Step()
            {
                _waitingOn = null;
                while (_stack.Count > 0)
                {
                    bool moved;
                    try
                    {
                        moved = _stack.Peek().MoveNext();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[Coroutine] [Error] {ex}");
                        _stack.Clear();
                        return;
                    }

                    if (!moved)
                    {
                        _stack.Pop();
                        continue;
                    }

                    var current = _stack.Peek().Current;
                    if (current is IEnumerator nested)
                    {
                        _stack.Push(nested);
                        continue;
                    }

                    _waitingOn = current;
                    if (current is WaitForSeconds wait)
                        _resumeAt = Time.time + wait.Seconds;
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Entries live in one TOML file, UserData/MelonPreferences.cfg, a table per category. The file
    /// is read when the first category is made; values found there win over the given defaults.
    /// </summary>
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        private static TomlDocument? _document;

        internal static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            _document ??= File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
            var category = Categories.FirstOrDefault(existing => existing.Identifier == identifier);
            if (category == null)
            {
                category = new MelonPreferences_Category(identifier);
                Categories.Add(category);
            }
            return category;
        }

        internal static TomlValue? Stored(string category, string entry)
        {
            if (_document == null || !_document.TryGetValue(category, out var table) || table is not TomlTable values)
                return null;
            return values.TryGetValue(entry, out var value) ? value : null;
        }

        public static void Save()
        {
            _document ??= TomlDocument.CreateEmpty();
            foreach (var category in Categories)
            {
                if (!_document.TryGetValue(category.Identifier, out var existing) || existing is not TomlTable table)
                {
                    table = new TomlTable();
                    _document.PutValue(category.Identifier, table);
                }
                foreach (var entry in category.Entries)
                    table.PutValue(entry.Identifier, entry.Serialize());
            }
            Directory.CreateDirectory(Utils.MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, _document.SerializedValue);
        }

        /// <summary>Forgets loaded categories and the read file, as a fresh start of the game does.</summary>
        public static void Reset()
        {
            Categories.Clear();
            _document = null;
        }
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier) => Identifier = identifier;

        public string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName)
        {
            var entry = Entries.OfType<MelonPreferences_Entry<T>>().FirstOrDefault(existing => existing.Identifier == identifier);
            if (entry != null)
                return entry;

            var value = defaultValue;
            var stored = MelonPreferences.Stored(Identifier, identifier);
            if (stored != null)
            {
                try
                {
                    value = TomletMain.To<T>(stored);
                }
                catch (Exception)
                {
                    value = defaultValue;
                }
            }

            entry = new MelonPreferences_Entry<T>(identifier, value);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) => Identifier = identifier;
        public string Identifier { get; }
        internal abstract TomlValue Serialize();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T value) : base(identifier) => Value = value;

        public T Value { get; set; }

        internal override TomlValue Serialize() => TomletMain.ValueFrom(Value);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>The game's UserData folder; here under the working folder unless the host points it elsewhere.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
