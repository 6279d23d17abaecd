/*
 * Supplies the file paths of plugin libraries for the host.
 */
using System.Collections.Generic;

namespace caltevia.empower.DataClient.Plugins.Contracts
{
    public interface IPluginPathsProvider
    {
        IEnumerable<string> GetAllPluginPaths();
    }
}
