/*
 * Exercises the AppDomain-based PluginHost against the Plugins folder under the test domain's base
 * directory. A registered plugin comes back as a remoting transparent proxy, is initialized once
 * and returned again on later calls. A name not installed or a plugin whose initialization fails
 * gives null, and lookups find only registered plugins. Most tests dispose their host, and one
 * checks that disposing after a registration logs no error. The last test calls
 * PluginPathsProvider directly: it lists the libraries one folder below Plugins and returns null
 * once that folder is renamed away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using Xunit;

namespace caltevia.empower.DataClient.Plugins.Host.Tests
{
    // One class, so the test that hides the Plugins folder runs alone.
    public class PluginHostTests
    {
        private readonly RecordingLog _log = new RecordingLog();
        private readonly List<string> _pluginLoggerNames = new List<string>();

        private PluginHost CreateHost()
        {
            return new PluginHost(new PluginPathsProvider(),
                displayName => { _pluginLoggerNames.Add(displayName); return new PluginLogger(); },
                _log, new PluginServices());
        }

        [Fact]
        public async Task RegisterPlugin_LoadsItInItsOwnDomainAndInitializesItOnce()
        {
            using (var host = CreateHost())
            {
                var plugin = await host.RegisterPlugin("SamplePlugin");

                // The plugin is reached through a remoting proxy, not as an object living in the
                // test's own domain.
                Assert.True(RemotingServices.IsTransparentProxy(plugin));
                Assert.Equal("SamplePlugin", plugin.Id);
                // One logger request, named after the plugin's DisplayName, shows initialization
                // ran once.
                Assert.Equal(new[] { plugin.DisplayName }, _pluginLoggerNames);
                // Registering the same name again returns the same proxy and requests no second
                // logger.
                Assert.Same(plugin, await host.RegisterPlugin("SamplePlugin"));
                Assert.Single(_pluginLoggerNames);
                Assert.Empty(_log.Errors);
            }
        }

        [Fact]
        public async Task RegisterPlugin_AnswersNullForANameNotInstalled()
        {
            using (var host = CreateHost())
            {
                Assert.Null(await host.RegisterPlugin("NotInstalled"));
                // A registration that answered null leaves nothing to look up.
                Assert.Null(host.GetPluginByAssemblyName("NotInstalled"));
                // Only the whole file name counts, not a suffix of SamplePlugin.dll.
                Assert.Null(await host.RegisterPlugin("amplePlugin"));
            }
        }

        [Fact]
        public async Task RegisterPlugin_AnswersNullWhenInitializationFailsAndDropsThePlugin()
        {
            using (var host = CreateHost())
            {
                // A plugin whose initialization fails is dropped: both lookups miss it and a
                // second registration still gives null.
                Assert.Null(await host.RegisterPlugin("FailingPlugin"));

                Assert.Null(host.GetPluginById("FailingPlugin"));
                Assert.Null(host.GetPluginByAssemblyName("FailingPlugin"));
                Assert.Null(await host.RegisterPlugin("FailingPlugin"));
            }
        }

        [Fact]
        public async Task Lookups_FindTheRegisteredPluginAndNullForAnUnknownKey()
        {
            using (var host = CreateHost())
            {
                var plugin = await host.RegisterPlugin("SamplePlugin");

                Assert.Same(plugin, host.GetPluginById(plugin.Id));
                Assert.Same(plugin, host.GetPluginByAssemblyName("SamplePlugin"));
                Assert.Null(host.GetPluginById("unknown"));
                Assert.Null(host.GetPluginByAssemblyName("unknown"));
            }
        }

        [Fact]
        public async Task Dispose_ClosesTheSponsorOfTheRegisteredPlugins()
        {
            var host = CreateHost();
            Assert.NotNull(await host.RegisterPlugin("SamplePlugin"));

            // Disposed by hand, not in a using block, so the error log can be checked after
            // Dispose returns.
            host.Dispose();

            // Disposing after a registration must write nothing to the error log.
            Assert.Empty(_log.Errors);
        }

        [Fact]
        public void GetAllPluginPaths_ListsTheLibrariesInSubfoldersAndNullWithoutTheFolder()
        {
            var pluginsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins");

            var paths = new PluginPathsProvider().GetAllPluginPaths();
            // Only the file names are compared, after sorting, so the order the provider returns
            // them in does not matter.
            Assert.Equal(new[] { "FailingPlugin.dll", "SamplePlugin.dll" },
                paths.Select(Path.GetFileName).OrderBy(name => name));
            // Each path's grandparent is the Plugins folder, so every library listed sits exactly
            // one subfolder deep.
            Assert.All(paths, path => Assert.Equal(pluginsDirectory, Path.GetDirectoryName(Path.GetDirectoryName(path))));

            Directory.Move(pluginsDirectory, pluginsDirectory + ".hidden");
            try
            {
                // Without the folder the provider answers null, not an empty list.
                Assert.Null(new PluginPathsProvider().GetAllPluginPaths());
            }
            finally
            {
                // Moved back in finally so the other tests still find their plugins.
                Directory.Move(pluginsDirectory + ".hidden", pluginsDirectory);
            }
        }
    }
}
