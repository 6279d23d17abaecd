/*
 * Loads plugin assemblies from a "plugins" folder next to the executing assembly, creates the one
 * concrete IPlugin type in each, and keeps the instances in two lookups, one keyed by plugin Id
 * and one by assembly name. RegisterPlugin is the only member that fills these lookups, and the
 * two Get methods just read them. A plugin stays registered only if its Initialize result
 * completes as true. Every failure, including any exception, is logged and returned to the caller
 * as null.
 */
using caltevia.Common.Core.Logging;
using caltevia.empower.DataClient.Plugins.Contracts;
using caltevia.empower.DataClient.Plugins.Contracts.Logging;
using caltevia.empower.DataClient.Plugins.Contracts.Services;
using caltevia.empower.DataClient.Plugins.Shared.Tasks;
using McMaster.NETCore.Plugins;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace caltevia.empower.DataClient.Plugins.Host
{
    public class DotNetCorePluginHost : IPluginHost
    {
        private readonly Func<string, IPluginLogger> _createPluginLogger;
        private readonly ILogWrapper _logWrapper;
        private readonly IPluginServiceProvider _pluginServiceProvider;
        /// <summary>
        /// Holds the same instances as the Id lookup. RegisterPlugin adds and removes entries in
        /// both dictionaries together, and the default comparer makes keys case-sensitive.
        /// </summary>
        private readonly Dictionary<string, IPlugin> _availablePluginsById;
        private readonly Dictionary<string, IPlugin> _availablePluginsByAssemblyName;

        public DotNetCorePluginHost(
            Func<string, IPluginLogger> createPluginLogger,
            ILogWrapper logWrapper,
            IPluginServiceProvider pluginServiceProvider)
        {
            _createPluginLogger = createPluginLogger;
            _logWrapper = logWrapper;
            _pluginServiceProvider = pluginServiceProvider;

            _availablePluginsById = new Dictionary<string, IPlugin>();
            _availablePluginsByAssemblyName = new Dictionary<string, IPlugin>();
        }

        public IPlugin GetPluginById(string id)
        {
            // An unknown id gives null instead of throwing, but a null id makes ContainsKey throw
            // ArgumentNullException, and nothing here catches it.
            if (!_availablePluginsById.ContainsKey(id))
            {
                return null;
            }
            return _availablePluginsById[id];
        }

        public IPlugin GetPluginByAssemblyName(string assemblyName)
        {
            if (!_availablePluginsByAssemblyName.ContainsKey(assemblyName))
            {
                return null;
            }
            return _availablePluginsByAssemblyName[assemblyName];
        }

        public async Task<IPlugin> RegisterPlugin(string assemblyName)
        {
            try
            {
                // Registering the same assembly name again returns the cached instance without
                // loading or initializing it a second time.
                if (_availablePluginsByAssemblyName.ContainsKey(assemblyName))
                {
                    _logWrapper.Trace(
                        $"Returning the registered plugin {assemblyName}.");
                    return _availablePluginsByAssemblyName[assemblyName];
                }

                var pluginHostDirectoryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (pluginHostDirectoryPath == null)
                {
                    _logWrapper.Trace(
                        $"Installation path could not be found. Plugin {assemblyName} could not be registered.");
                    return null;
                }

                var pluginDirectoryPath = Path.Combine(pluginHostDirectoryPath, "plugins");
                if (!Directory.Exists(pluginDirectoryPath))
                {
                    _logWrapper.Trace(
                        $"General plugin path could not be found. Plugin {assemblyName} could not be registered.");
                    return null;
                }

                string pluginAssemblyPath;
                // The search covers every subdirectory. So plugins/a/X.dll and plugins/b/X.dll
                // give two matches and the registration fails, just as it does with zero matches.
                var matchingPluginFiles = Directory.GetFiles(
                        pluginDirectoryPath,
                        $"{assemblyName}.dll",
                        SearchOption.AllDirectories);
                if (matchingPluginFiles.Length == 1)
                {
                    pluginAssemblyPath = matchingPluginFiles[0];
                }
                else
                {
                    _logWrapper.Trace(
                        $"No unambiguous path to the plugin assembly could not be found. Plugin {assemblyName} could not be registered.");
                    return null;
                }

                // The contract assembly's types are passed as shared types, so the plugin uses the
                // host's IPlugin type. The IsAssignableFrom check below depends on that to match
                // the plugin's implementation.
                var pluginLoader = PluginLoader.CreateFromAssemblyFile(
                        pluginAssemblyPath,
                        typeof(IPlugin).Assembly.GetTypes());
                var pluginTypes = pluginLoader.LoadDefaultAssembly().GetTypes()
                    .Where(t => (typeof(IPlugin).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract))
                    .ToList();

                // More than one implementation is only logged as an error. Registration then goes
                // on with the first type that GetTypes happens to return.
                if (pluginTypes.Count() > 1)
                {
                    _logWrapper.Error(
                        $"A plugin assembly has to define only one plugin. The plugin assembly {assemblyName} contains more than one plugin implementation!");
                }

                var type = pluginTypes.FirstOrDefault();

                IPlugin plugin = null;
                if (type != null)
                {
                    // CreateInstance needs a public parameterless constructor. Without one it
                    // throws, and the catch block returns null.
                    plugin = (IPlugin)Activator.CreateInstance(type);
                }

                if (plugin == null)
                {
                    _logWrapper.Trace(
                        $"An instance of the plugin with the assembly name {assemblyName} could not be created.");
                    pluginLoader.Dispose();
                    return null;
                }

                // Add throws if another plugin has already registered with the same Id. The catch
                // below turns that into a null result and leaves the earlier registration in
                // place.
                _availablePluginsById.Add(plugin.Id, plugin);
                _availablePluginsByAssemblyName.Add(assemblyName, plugin);

                // Each plugin gets its own logger, created from its DisplayName by the factory
                // passed to the constructor.
                var pluginLogger = _createPluginLogger.Invoke(plugin.DisplayName);

                // Registration happens before initialization, so a plugin whose Initialize reports
                // failure is removed from both lookups again.
                if(await plugin.Initialize(pluginLogger, _pluginServiceProvider).Complete())
                {
                    return plugin;
                }

                _logWrapper.Trace(
                    $"The plugin with the assembly name {assemblyName} could not be initialized.");
                // Removing the plugin before disposing the loader means no lookup keeps an
                // instance whose loader has been released.
                _availablePluginsById.Remove(plugin.Id);
                _availablePluginsByAssemblyName.Remove(assemblyName);
                pluginLoader.Dispose();
                return null;
            }
            catch (Exception ex)
            {
                // The caller only ever sees null, so the exception logged here is the only record
                // of why a load, search or initialization failed.
                _logWrapper.Error(ex);
                return null;
            }
        }
    }
}
