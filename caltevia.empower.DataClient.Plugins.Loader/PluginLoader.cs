using caltevia.empower.DataClient.Plugins.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace caltevia.empower.DataClient.Plugins.Loader
{
    /// <summary>
    ///     Loads a plugin library in its own domain and creates its plugin there.
    /// </summary>
    public class PluginLoader : MarshalByRefObject, IPluginLoader
    {
        private readonly List<string> _fileNames;

        public PluginLoader(string pluginPath, List<string> fileNames)
        {
            _fileNames = fileNames;
            // The domain is rooted at the plugin's folder, so its requests for the host-side
            // libraries, the remoting calls from the host among them, are answered here.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;

            var pluginType = Assembly.LoadFrom(pluginPath).GetTypes()
                .FirstOrDefault(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract);
            if (pluginType != null)
            {
                Plugin = (IPlugin)Activator.CreateInstance(pluginType);
            }
        }

        public IPlugin Plugin { get; }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            return _fileNames.Contains(name)
                ? AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                : null;
        }
    }
}
