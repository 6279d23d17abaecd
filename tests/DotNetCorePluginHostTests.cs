/*
 * Exercises DotNetCorePluginHost against the plugins folder beside its assembly. Registering loads
 * a plugin into a load context other than the default one, initializes it once and returns the
 * same instance on later calls. An unknown name, a library found twice, a missing folder or a
 * plugin whose initialization fails each give null. Each test builds hosts through CreateHost,
 * whose logger factory records every display name it is asked for, so the tests can count logger
 * requests. The shared recording log lets a test check that registration wrote no errors.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Xunit;

namespace caltevia.empower.DataClient.Plugins.Host.Tests
{
    // One class, so the tests that change the plugins folder run alone.
    public class DotNetCorePluginHostTests
    {
        private readonly RecordingLog _log = new RecordingLog();
        private readonly List<string> _pluginLoggerNames = new List<string>();
        /// <summary>
        /// The folder the tests copy into and rename, found next to DotNetCorePluginHost's
        /// assembly.
        /// </summary>
        private readonly string _pluginsDirectory = Path.Combine(Path.GetDirectoryName(typeof(DotNetCorePluginHost).Assembly.Location), "plugins");

        /// <summary>
        /// Every host made here shares _log and _pluginLoggerNames, so assertions see the logger
        /// requests of all hosts in the test.
        /// </summary>
        private DotNetCorePluginHost CreateHost()
        {
            return new DotNetCorePluginHost(
                displayName => { _pluginLoggerNames.Add(displayName); return new PluginLogger(); },
                _log, new PluginServices());
        }

        [Fact]
        public async Task RegisterPlugin_LoadsItInItsOwnLoadContextAndInitializesItOnce()
        {
            var host = CreateHost();

            var plugin = await host.RegisterPlugin("SamplePlugin");

            // The plugin's type comes from an assembly whose load context is not the default one.
            Assert.NotSame(AssemblyLoadContext.Default, AssemblyLoadContext.GetLoadContext(plugin.GetType().Assembly));
            Assert.Equal("SamplePlugin", plugin.Id);
            // Exactly one logger was requested, and it was named after the plugin's DisplayName.
            Assert.Equal(new[] { plugin.DisplayName }, _pluginLoggerNames);
            // A second registration of the same name returns the same instance and asks for no
            // second logger.
            Assert.Same(plugin, await host.RegisterPlugin("SamplePlugin"));
            Assert.Single(_pluginLoggerNames);
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public async Task RegisterPlugin_AnswersNullUnlessExactlyOneLibraryIsFoundUnderThePluginsFolder()
        {
            Assert.Null(await CreateHost().RegisterPlugin("NotInstalled"));

            // A second copy of SamplePlugin.dll in another subfolder makes the name match twice,
            // and the host is then expected to answer null.
            var copy = Path.Combine(_pluginsDirectory, "SamplePluginCopy");
            Directory.CreateDirectory(copy);
            File.Copy(Path.Combine(_pluginsDirectory, "SamplePlugin", "SamplePlugin.dll"), Path.Combine(copy, "SamplePlugin.dll"));
            try
            {
                Assert.Null(await CreateHost().RegisterPlugin("SamplePlugin"));
            }
            finally
            {
                // Deleted in finally, so the later steps and tests find a single copy again even
                // if the assertion fails.
                Directory.Delete(copy, true);
            }

            // Renaming the folder covers the case where it does not exist; it is moved back in
            // finally.
            Directory.Move(_pluginsDirectory, _pluginsDirectory + ".hidden");
            try
            {
                Assert.Null(await CreateHost().RegisterPlugin("SamplePlugin"));
            }
            finally
            {
                Directory.Move(_pluginsDirectory + ".hidden", _pluginsDirectory);
            }
            // None of these null answers asked for a plugin logger.
            Assert.Empty(_pluginLoggerNames);
        }

        [Fact]
        public async Task RegisterPlugin_AnswersNullWhenInitializationFailsAndDropsThePlugin()
        {
            var host = CreateHost();

            // A plugin whose initialization fails is not kept: neither lookup finds it, and
            // registering again still gives null.
            Assert.Null(await host.RegisterPlugin("FailingPlugin"));

            Assert.Null(host.GetPluginById("FailingPlugin"));
            Assert.Null(host.GetPluginByAssemblyName("FailingPlugin"));
            Assert.Null(await host.RegisterPlugin("FailingPlugin"));
        }

        [Fact]
        public async Task Lookups_FindTheRegisteredPluginAndNullForAnUnknownKey()
        {
            var host = CreateHost();
            var plugin = await host.RegisterPlugin("SamplePlugin");

            Assert.Same(plugin, host.GetPluginById(plugin.Id));
            Assert.Same(plugin, host.GetPluginByAssemblyName("SamplePlugin"));
            // Unknown keys give null rather than throwing.
            Assert.Null(host.GetPluginById("unknown"));
            Assert.Null(host.GetPluginByAssemblyName("unknown"));
        }
    }
}
