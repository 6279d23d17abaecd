/*
 * Exposes the plugin a loader created; PluginLoader leaves it null without a plugin type.
 */
using caltevia.empower.DataClient.Plugins.Contracts;

namespace caltevia.empower.DataClient.Plugins.Loader
{
    public interface IPluginLoader
    {
        IPlugin Plugin { get; }
    }
}
