// Stands in for MelonLoader so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        private static readonly Dictionary<string, MelonPreferences_Category> _categories = new Dictionary<string, MelonPreferences_Category>();
        private static TomlDocument _file;

        /// <summary>
        /// UserData is resolved against the process's current directory, whereas MelonLoader uses
        /// its UserData folder in the game directory.
        /// </summary>
        private static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        /// <summary>
        /// displayName is ignored here, while MelonLoader stores it as the category's DisplayName.
        /// </summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            lock (_categories)
            {
                if (_categories.TryGetValue(identifier, out var found))
                {
                    return found;
                }
                if (_file == null)
                {
                    _file = File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
                }
                var stored = _file.TryGetValue(identifier, out var value) ? value as TomlTable : null;
                return _categories[identifier] = new MelonPreferences_Category(identifier, stored);
            }
        }

        public static void Save()
        {
            lock (_categories)
            {
                var doc = TomlDocument.CreateEmpty();
                if (_file != null)
                {
                    foreach (var pair in _file.Entries)
                    {
                        doc.Entries[pair.Key] = pair.Value;
                    }
                }
                foreach (var category in _categories.Values)
                {
                    doc.Entries[category.Identifier] = category.ToToml();
                }
                _file = doc;
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, doc.SerializedValue);
            }
        }

        public static void Reset()
        {
            lock (_categories)
            {
                _categories.Clear();
                _file = null;
            }
        }
    }

    public class MelonPreferences_Category
    {
        private readonly Dictionary<string, MelonPreferences_Entry> _entries = new Dictionary<string, MelonPreferences_Entry>();
        private readonly TomlTable _stored;

        internal MelonPreferences_Category(string identifier, TomlTable stored)
        {
            Identifier = identifier;
            _stored = stored;
        }

        public string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue(identifier, out var found))
                {
                    return (MelonPreferences_Entry<T>)found;
                }
                var entry = new MelonPreferences_Entry<T>(identifier, default_value);
                if (_stored != null && _stored.TryGetValue(identifier, out var value))
                {
                    try
                    {
                        entry.Value = TomletMain.To<T>(value);
                    }
                    catch (Exception)
                    {
                    }
                }
                _entries[identifier] = entry;
                return entry;
            }
        }

        internal TomlTable ToToml()
        {
            var table = new TomlTable { ForceNoInline = true };
            if (_stored != null)
            {
                foreach (var pair in _stored.Entries)
                {
                    table.Entries[pair.Key] = pair.Value is TomlString text ? new QuotedString(text.Value) : pair.Value;
                }
            }
            lock (_entries)
            {
                foreach (var entry in _entries.Values)
                {
                    table.Entries[entry.Identifier] = entry.ToToml();
                }
            }
            return table;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }

        internal abstract TomlValue ToToml();
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue)
        {
            Identifier = identifier;
            Value = defaultValue;
        }

        /// <summary>
        /// A plain auto-property, so setting it raises no value-changed event and runs no
        /// validator, unlike MelonLoader's entry.
        /// </summary>
        public T Value { get; set; }

        internal override TomlValue ToToml() => typeof(T) == typeof(string) ? new QuotedString(Value as string ?? "") : TomletMain.ValueFrom(Value);
    }

    internal class QuotedString : TomlString
    {
        public QuotedString(string value) : base(value)
        {
        }

        public override string SerializedValue
        {
            get
            {
                var text = new StringBuilder("\"");
                foreach (var c in Value)
                {
                    text.Append(c == '"' || c == '\\' ? "\\" + c : c < ' ' || c == '\x7f' ? "\\u" + ((int)c).ToString("X4") : c.ToString());
                }
                return text.Append('"').ToString();
            }
        }
    }
}
