using System;
using System.IO;
using CSPhone.Common;
using Xunit;

namespace CSPhone.Tests
{
    /// <summary>
    /// PluginManager with the adxregistrator stand-in, called as MainApplication's /EnablePlugin and
    /// /DisablePlugin call it. Each call runs as one start of the program: in its own AppDomain (Mono's
    /// registry keeps the keys a domain opened) whose entry assembly lies in the install folder, where
    /// PluginManager looks for adxregistrator.exe and CSPhoneOutlookPlugin.dll.
    /// </summary>
    public class PluginManagerTests
    {
        private static readonly string testFolder = Path.GetDirectoryName(typeof(PluginManagerTests).Assembly.Location);

        private static (bool done, bool enabled) RunInstalledIn(string installFolder, CrossAppDomainDelegate call)
        {
            AppDomain domain = AppDomain.CreateDomain("CSPhone", null, new AppDomainSetup { ApplicationBase = testFolder });
            try
            {
                // Run without arguments the registrator does nothing; it becomes the domain's entry assembly.
                // Its exit code 1 would become the test host's (Mono), which reads as a crashed host.
                domain.ExecuteAssembly(Path.Combine(installFolder, "adxregistrator.exe"));
                Environment.ExitCode = 0;
                domain.DoCallBack(call);
                return ((bool)domain.GetData("done"), (bool)domain.GetData("enabled"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void Enable()
        {
            AppDomain.CurrentDomain.SetData("done", PluginManager.EnablePlugin());
            AppDomain.CurrentDomain.SetData("enabled", PluginManager.IsPluginEnabled);
        }

        private static void Disable()
        {
            AppDomain.CurrentDomain.SetData("done", PluginManager.DisablePlugin());
            AppDomain.CurrentDomain.SetData("enabled", PluginManager.IsPluginEnabled);
        }

        [Fact]
        public void EnableThenDisablePlugin()
        {
            Assert.Equal((true, true), RunInstalledIn(testFolder, Enable));
            Assert.Equal((true, false), RunInstalledIn(testFolder, Disable));
        }

        [Fact]
        public void EnableFailsWithoutAddinDll()
        {
            string installFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(installFolder);
            File.Copy(Path.Combine(testFolder, "adxregistrator.exe"), Path.Combine(installFolder, "adxregistrator.exe"));
            RunInstalledIn(testFolder, Disable);
            try
            {
                Assert.Equal((false, false), RunInstalledIn(installFolder, Enable));
            }
            finally
            {
                Directory.Delete(installFolder, true);
            }
        }
    }
}
