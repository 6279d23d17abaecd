/*
 * Registers a plugin by its assembly name, as a task, and finds registered plugins again by id or
 * by assembly name.
 */
using System.Threading.Tasks;

namespace caltevia.empower.DataClient.Plugins.Contracts
{
    public interface IPluginHost
    {
        IPlugin GetPluginById(string id);
        IPlugin GetPluginByAssemblyName(string assemblyName);
        Task<IPlugin> RegisterPlugin(string assemblyName);
    }
}
