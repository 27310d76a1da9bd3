using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoneMenu.Tests
{
    // The mod keeps static state, so each test body runs in fresh load contexts: this test
    // assembly, the mod and the stand-ins are loaded anew and the body's copy runs there (with the
    // values it captured), in a working folder of its own. Each phase is one start of the game;
    // later phases reuse the folder.
    public static class Sandbox
    {
        public static bool Inside;

        private sealed class Context : AssemblyLoadContext
        {
            public Context() : base(true) { }

            protected override Assembly Load(AssemblyName name)
            {
                if (name.Name.StartsWith("xunit", StringComparison.Ordinal)) return null;
                string path = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
                return File.Exists(path) ? LoadFromAssemblyPath(path) : null;
            }
        }

        public static void Run(params Action[] phases)
        {
            if (Inside)
            {
                foreach (Action phase in phases) phase();
                return;
            }
            string dir = Path.Combine(Path.GetTempPath(), "bonemenu-tests", phases[0].Method.DeclaringType.DeclaringType?.Name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string before = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                foreach (Action phase in phases)
                {
                    Assembly copy = new Context().LoadFromAssemblyPath(typeof(Sandbox).Assembly.Location);
                    copy.GetType(typeof(Sandbox).FullName).GetField(nameof(Inside)).SetValue(null, true);
                    object target = Copy(phase.Target, copy);
                    MethodInfo method = target.GetType().GetMethod(phase.Method.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    try { method.Invoke(target, null); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }

        // The same closure in the copied assembly, holding the same captured values.
        private static object Copy(object value, Assembly copy)
        {
            if (value == null) return null;
            Type type = value.GetType(), twin = Twin(type, copy);
            if (value is Delegate d)
            {
                object target = Copy(d.Target, copy);
                Type owner = target?.GetType() ?? Twin(d.Method.DeclaringType, copy);
                MethodInfo method = owner.GetMethod(d.Method.Name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                return target == null ? Delegate.CreateDelegate(twin, method) : Delegate.CreateDelegate(twin, target, method);
            }
            if (twin == type) return value;
            if (type.IsEnum) return Enum.ToObject(twin, value);
            object result = RuntimeHelpers.GetUninitializedObject(twin);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    Twin(t, copy).GetField(f.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).SetValue(result, Copy(f.GetValue(value), copy));
            return result;
        }

        // A type as the copied context sees it: the mod's, the stand-ins' and the tests' own types are loaded anew.
        private static Type Twin(Type type, Assembly copy)
        {
            if (type.IsArray) return Twin(type.GetElementType(), copy).MakeArrayType();
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                return Twin(type.GetGenericTypeDefinition(), copy).MakeGenericType(Array.ConvertAll(type.GetGenericArguments(), a => Twin(a, copy)));
            string name = type.Assembly.GetName().Name;
            if (name.StartsWith("xunit", StringComparison.Ordinal) || !File.Exists(Path.Combine(AppContext.BaseDirectory, name + ".dll"))) return type;
            return AssemblyLoadContext.GetLoadContext(copy).LoadFromAssemblyName(type.Assembly.GetName()).GetType(type.FullName, true);
        }
    }
}
