using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BoneMenu.Tests
{
    // The mod keeps static state, so each test runs in fresh load contexts: this test assembly,
    // the mod and the stand-ins are loaded anew and the test body runs there, in a working
    // folder of its own. Each phase is one start of the game; later phases reuse the folder.
    public static class Sandbox
    {
        public static int Phase = -1;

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

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(params Action[] phases)
        {
            if (Phase >= 0)
            {
                phases[Phase]();
                return;
            }
            MethodBase test = new StackFrame(1).GetMethod();
            string dir = Path.Combine(Path.GetTempPath(), "bonemenu-tests", test.Name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string before = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(dir);
            try
            {
                for (int i = 0; i < phases.Length; i++)
                {
                    Assembly copy = new Context().LoadFromAssemblyPath(typeof(Sandbox).Assembly.Location);
                    copy.GetType(typeof(Sandbox).FullName).GetField(nameof(Phase)).SetValue(null, i);
                    Type type = copy.GetType(test.DeclaringType.FullName, true);
                    try { type.GetMethod(test.Name, Type.EmptyTypes).Invoke(Activator.CreateInstance(type), null); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(before);
            }
        }
    }
}
