using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices
{
    /// <summary>Not in net48; the compiler needs only the name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace CSPhone.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// ApplicationData for the whole test run: Mono takes it from XDG_CONFIG_HOME, and LocalStorage
        /// fixes its file there on first use, whichever test comes first.
        /// </summary>
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "csphone-tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
        }
    }
}
