using caltevia.empower.DataClient.Plugins.Contracts;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace caltevia.empower.DataClient.Plugins.Host
{
	/// <summary>
	///     Represents an plugin paths provider.
	///     Application has to provide at least an plugin paths provider.
	///     This could be not only implementation, but a remoting client too.
	/// </summary>
    public class PluginPathsProvider : IPluginPathsProvider
    {
        public IEnumerable<string> GetAllPluginPaths()
        {
            var res = new List<string>();
            var currentDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Returning null instead of an empty list tells the host nothing is installed.
            if (currentDir == null) return null;

            var pluginsDirectory = Path.Combine(currentDir, "Plugins");
            if (!Directory.Exists(pluginsDirectory)) return null;

            // Subfolders are searched as well, so each plugin can sit in its own folder with its
            // dependencies, which are listed too.
            foreach (var file in Directory.GetFiles(pluginsDirectory, "*.dll", SearchOption.AllDirectories))
                res.Add(file);

            return res;
        }
    }
}
