// Stands in for LabFusion (a library plus a game's server) so BoneMenu builds and runs outside the game.
using System;
using System.Collections.Generic;
using LabFusion.Network;

namespace LabFusion.SDK.Modules
{
    public abstract class Module
    {
        public abstract string Name { get; }
        public virtual string Author => null;
        public virtual Version Version => new Version(1, 0, 0);
        public virtual ConsoleColor Color => ConsoleColor.White;

        protected virtual void OnModuleRegistered()
        {
        }

        protected virtual void OnModuleUnregistered()
        {
        }

        internal void Register() => OnModuleRegistered();
    }

    public static class ModuleManager
    {
        public static readonly List<Module> Modules = new List<Module>();

        public static void RegisterModule<TModule>() where TModule : Module
        {
            if (Modules.Exists(m => m is TModule))
            {
                return;
            }
            var module = Activator.CreateInstance<TModule>();
            Modules.Add(module);
            module.Register();
        }
    }

    public abstract class ModuleMessageHandler : MessageHandler
    {
    }

    public static class ModuleMessageManager
    {
        public static readonly Dictionary<Type, ModuleMessageHandler> Handlers = new Dictionary<Type, ModuleMessageHandler>();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler
        {
            if (!Handlers.ContainsKey(typeof(T)))
            {
                Handlers[typeof(T)] = Activator.CreateInstance<T>();
            }
        }
    }
}

namespace LabFusion.SDK.Metadata
{
    public class NetworkMetadata
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public bool TrySetMetadata(string key, string value)
        {
            Values[key] = value;
            return true;
        }

        public bool TryGetMetadata(string key, out string value) => Values.TryGetValue(key, out value);

        public bool TryRemoveMetadata(string key) => Values.Remove(key);
    }
}

namespace LabFusion.SDK.Gamemodes
{
    /// <summary>
    /// Empty in this stub; LabFusion's GamemodeManager keeps and runs the registered gamemodes.
    /// </summary>
    public static class GamemodeManager
    {
    }
}
