/*
 * Loads plugins on demand, each into its own AppDomain, and keeps the resulting plugin objects
 * indexed both by plugin id and by assembly name. RegisterPlugin looks up the dll among the paths
 * from the paths provider, which are fetched once on a background task. It then creates a domain
 * rooted at the dll's folder, builds a ContextInterceptorLoader there and then a PluginLoader, and
 * finally initializes the plugin with a logger and the shared services. A failed step unloads that
 * domain and yields null instead of throwing. Plugin objects are registered with a lease sponsor
 * until Dispose closes it.
 */
using caltevia.Common.Core.Logging;
using caltevia.empower.DataClient.Plugins.Contracts;
using caltevia.empower.DataClient.Plugins.Contracts.Logging;
using caltevia.empower.DataClient.Plugins.Contracts.Services;
using caltevia.empower.DataClient.Plugins.Loader;
using caltevia.empower.DataClient.Plugins.Shared.Context;
using caltevia.empower.DataClient.Plugins.Shared.Tasks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;
using System.Threading;
using System.Threading.Tasks;

namespace caltevia.empower.DataClient.Plugins.Host
{
	/// <summary>
	///     Represents an plugin host.
	///     An plugin host encapsulates all loaded plugins.
	/// </summary>
    public class PluginHost : IPluginHost, IDisposable
    {
        #region "Fields"

        private readonly IPluginPathsProvider _pluginPathsProvider;
        private readonly Func<string, IPluginLogger> _createPluginLogger;
        private readonly ILogWrapper _logger;
        /// <summary>
        /// Lazy, so the provider is queried only on the first RegisterPlugin call; every later call
        /// awaits the same task and gets the same result, including a null result.
        /// </summary>
        private readonly Lazy<Task<IEnumerable<string>>> _allPathsTask;
        private readonly ClientSponsor _sponsor;
        private readonly IPluginServiceProvider _pluginServices;
        /// <summary>
        /// Stays null until SetupFilenames runs from InitializeContext, so CreatePluginLoader
        /// depends on InitializeContext having run first.
        /// </summary>
        private List<string> _fileNames;

        private readonly Dictionary<string, IPlugin> _availablePlugins;
        private readonly Dictionary<string, IPlugin> _availablePluginsByAssemblyName;
        #endregion

        #region "Constructor"

        public PluginHost(IPluginPathsProvider pluginPathsProvider, Func<string, IPluginLogger> createPluginLogger, ILogWrapper logWrapper, 
			IPluginServiceProvider pluginServiceProvider)
        {
            _pluginPathsProvider = pluginPathsProvider;
            _createPluginLogger = createPluginLogger;
            _logger = logWrapper;
            _pluginServices = pluginServiceProvider;
            _availablePlugins = new Dictionary<string, IPlugin>();
            _availablePluginsByAssemblyName = new Dictionary<string, IPlugin>();

            // Each lease of a registered plugin that asks this sponsor for renewal is extended by
            // two minutes.
            _sponsor = new ClientSponsor(TimeSpan.FromMinutes(2));

            _allPathsTask = new Lazy<Task<IEnumerable<string>>>(() => Task.Run(() => _pluginPathsProvider.GetAllPluginPaths()));
		}
        #endregion

        #region "Methods"

        public IPlugin GetPluginById(string id)
        {
            // Keys use the default case-sensitive comparer; a null id makes ContainsKey throw
            // ArgumentNullException, which is not caught here.
            if (_availablePlugins.ContainsKey(id))
            {
                _logger.Trace($"Host found plugin with id {id}");
                return _availablePlugins[id];
            }
            _logger.Trace($"Host could NOT find plugin with id {id}");
            return null;
        }

        public IPlugin GetPluginByAssemblyName(string assemblyName)
        {
            if (_availablePluginsByAssemblyName.ContainsKey(assemblyName))
            {
                _logger.Trace($"Host found plugin with assembly name {assemblyName}");
                return _availablePluginsByAssemblyName[assemblyName];
            }
            _logger.Trace($"Host could NOT find plugin with assembly name {assemblyName}");
            return null;
        }

        public async Task<IPlugin> RegisterPlugin(string assemblyName)
        {

            try
            {
                // A repeat call with the same name, matching case exactly, returns the stored
                // instance and creates no new domain.
                if (_availablePluginsByAssemblyName.ContainsKey(assemblyName))
                {
                    _logger.Trace($"Plugin is already registered, returning plugin");
                    return _availablePluginsByAssemblyName[assemblyName];
                }

                var allPluginPaths = await _allPathsTask.Value;

                // Locate plugin path
                var pluginPath = allPluginPaths?.FirstOrDefault(x => string.Equals(Path.GetFileName(x), $"{assemblyName}.dll", StringComparison.InvariantCultureIgnoreCase));
                // Matching looks only at the file name and ignores case, so "Acme.Reader" matches
                // ".../Plugins/sub/ACME.READER.dll". The provider searches subfolders, and the
                // first match wins. If the provider returned null, pluginPath is null and this
                // branch is taken.
                if (string.IsNullOrWhiteSpace(pluginPath))
                {
                    _logger.Trace($"No installed plugin found with assembly name {assemblyName}");
                    return null;
                }


                // The plugin's folder becomes the domain's base, so the plugin's dependencies
                // resolve from there. The config file is the dll name plus ".config", relative to
                // that base.
                var setup = new AppDomainSetup
                {
                    ApplicationName = Path.GetFileName(pluginPath),
                    ConfigurationFile = $"{Path.GetFileName(pluginPath)}.config",
                    ApplicationBase = Path.GetDirectoryName(pluginPath)
                };

                var appDomain = AppDomain.CreateDomain(setup.ApplicationName, AppDomain.CurrentDomain.Evidence, setup);

                // Must come before CreatePluginLoader, because it also fills _fileNames, which
                // that method reads.
                if (!InitializeContext(appDomain))
                {
                    _logger.Warn($"Failed creating plugin context");
                    AppDomain.Unload(appDomain);
                    return null;
                }


                var pluginLoader = CreatePluginLoader(appDomain, pluginPath);
                if (pluginLoader == null)
                {
                    _logger.Warn($"Failed instantiating plugin loader");
                    AppDomain.Unload(appDomain);
                    return null;
                }

                // A null Plugin is treated as the assembly holding no IPlugin implementation.
                var plugin = pluginLoader.Plugin;
                if (plugin == null)
                {
                    _logger.Trace($"Installed plugin with assembly name {assemblyName} is not an instance of IPlugin, returning null");
                    AppDomain.Unload(appDomain);
                    return null;
                }
                // Both maps are filled before initialization; a plugin whose initialization
                // fails is removed from them again and its domain unloaded.
                _availablePlugins.Add(plugin.Id, plugin);
                _availablePluginsByAssemblyName.Add(assemblyName, plugin);

                // Keeps the remoting lease of the cross-domain plugin object renewed while the
                // host lives.
                _sponsor.Register((MarshalByRefObject)plugin);

                var pluginLogger = _createPluginLogger(plugin.DisplayName);

                // Awaited without cancellation, so registration waits for initialization to
                // finish; only a true result keeps the plugin.
                var result = await plugin.Initialize(pluginLogger, _pluginServices).Complete(CancellationToken.None);
                if (result)
                    return plugin;

                _logger.Trace($"Initializing installed plugin with assembly name {assemblyName} failed, returning null");
                // Reverses the registrations made above before the domain is unloaded.
                _availablePlugins.Remove(plugin.Id);
                _availablePluginsByAssemblyName.Remove(assemblyName);
                _sponsor.Unregister((MarshalByRefObject)plugin);
                AppDomain.Unload(appDomain);
                return null;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends up here, is logged and turns into a null
                // result.
                _logger.Error(ex);
                return null;
            }

        }

        private IPluginLoader CreatePluginLoader(AppDomain appDomain, string pluginPath)
        {
            var pluginLoaderClass = typeof(PluginLoader).FullName;
            if (string.IsNullOrWhiteSpace(pluginLoaderClass))
            {
                return null;
            }

            // Only bare names go to the loader: a path like "C:\app\Helper.dll" becomes "Helper".
            // The context loader instead gets the full paths.
            var fileNames = new List<string>(_fileNames.Select(Path.GetFileNameWithoutExtension));
            // Runs PluginLoader's constructor inside the plugin domain with the plugin path and
            // the name list. The "as" cast gives null if the returned object is not an
            // IPluginLoader.
            return appDomain.CreateInstanceFromAndUnwrap(typeof(PluginLoader).Assembly.Location,
                pluginLoaderClass, false,
                BindingFlags.Default, null,
                new object[] { pluginPath, fileNames },
                null, null) as IPluginLoader;
        }

        private bool InitializeContext(AppDomain appDomain)
        {
            SetupFilenames();
            var contextInterceptorLoaderClass = typeof(ContextInterceptorLoader).FullName;
            if (string.IsNullOrWhiteSpace(contextInterceptorLoaderClass))
            {
                return false;
            }


            // The returned object is discarded; creating it, and so running its constructor in the
            // new domain with the helper paths, is the whole effect.
            appDomain.CreateInstanceFromAndUnwrap(typeof(ContextInterceptorLoader).Assembly.Location,
                contextInterceptorLoaderClass, false,
                BindingFlags.Default, null, new object[] { _fileNames },
                null, null);

            return true;
        }

        private void SetupFilenames()
        {
            // The list is built once per host and reused for every later domain.
            if (_fileNames != null)
                return;

            // Module names of the three helper types; types from the same module give the same
            // name twice.
            var names = new List<string>
            {
                typeof(ContextInterceptor).Module.Name,
                typeof(PluginLoader).Module.Name,
                typeof(ContextInterceptorLoader).Module.Name
            };

            _fileNames = new List<string>(); 

            foreach (var name in names)
            {
                _fileNames.Add(FullPath(name));
            }

            // FullPath returns null when the host directory is unknown. The exception then reaches
            // RegisterPlugin's catch, so registration returns null.
            if (_fileNames.Any(string.IsNullOrEmpty))
            {
                throw new Exception("");
            }
        }

        private string FullPath(string fileName)
        {
            // Helper files are expected next to the host's own assembly.
            var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            return directory != null ? Path.Combine(directory, fileName) : null;
        }

        #endregion

        public void Dispose()
        {
            try
            {
                // Stops lease renewal for every registered plugin; errors are only logged, so
                // Dispose does not throw.
                _sponsor.Close();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }
    }
}
