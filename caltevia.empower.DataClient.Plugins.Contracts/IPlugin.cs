using caltevia.empower.DataClient.Plugins.Contracts.Logging;
using caltevia.empower.DataClient.Plugins.Contracts.Services;
using caltevia.empower.DataClient.Plugins.Shared.Tasks;

namespace caltevia.empower.DataClient.Plugins.Contracts
{
    /// <summary>
    ///     Represents a plugin; a plugin library defines one concrete implementation.
    /// </summary>
    public interface IPlugin
    {
        string Id { get; }
        string DisplayName { get; }

        RemoteTask<bool> Initialize(IPluginLogger logger, IPluginServiceProvider services);
    }
}
