// Stands in for MelonLoader so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;

namespace MelonLoader
{
    public static class MelonLogger
    {
        private static readonly List<string> _lines = new List<string>();

        public static string[] Lines
        {
            get
            {
                lock (_lines)
                {
                    return _lines.ToArray();
                }
            }
        }

        public static void ClearLines()
        {
            lock (_lines)
            {
                _lines.Clear();
            }
        }

        public static void Msg(string text) => Write(null, null, text);
        public static void Warning(string text) => Write(null, "WARNING", text);
        public static void Error(string text) => Write(null, "ERROR", text);

        /// <summary>
        /// Each line goes only to the console and to the in-memory list behind Lines; MelonLoader's
        /// logger also writes its log file and colours the console, and it has no such list.
        /// </summary>
        private static void Write(string section, string mark, string text)
        {
            var line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + (section == null ? "" : "[" + section + "] ") + (mark == null ? "" : "[" + mark + "] ") + text;
            lock (_lines)
            {
                _lines.Add(line);
                Console.WriteLine(line);
            }
        }

        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string text) => Write(_name, null, text);
            public void Warning(string text) => Write(_name, "WARNING", text);
            public void Error(string text) => Write(_name, "ERROR", text);
        }
    }
}
