// Stands in for MelonLoader so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// In this stub downloadLink is accepted but dropped, while MelonLoader's attribute keeps
        /// it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonBase
    {
        internal static readonly Dictionary<Type, MelonBase> Loaded = new Dictionary<Type, MelonBase>();

        public MelonInfoAttribute Info { get; private set; }
        public MelonLogger.Instance LoggerInstance { get; private set; }

        public static MelonBase Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>() ?? throw new InvalidOperationException(assembly.GetName().Name + " has no [assembly: MelonInfo]");
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType);
            melon.Info = info;
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            lock (Loaded)
            {
                Loaded[info.SystemType] = melon;
            }
            return melon;
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase
    {
    }

    public static class Melon<T> where T : MelonBase
    {
        private static MelonLogger.Instance _logger;

        public static T Instance
        {
            get
            {
                lock (MelonBase.Loaded)
                {
                    return MelonBase.Loaded.TryGetValue(typeof(T), out var melon) ? (T)melon : null;
                }
            }
        }

        public static MelonLogger.Instance Logger => Instance?.LoggerInstance ?? (_logger ??= new MelonLogger.Instance(typeof(T).Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? typeof(T).Name));
    }
}
