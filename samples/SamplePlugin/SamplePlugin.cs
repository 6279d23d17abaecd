using caltevia.empower.DataClient.Plugins.Contracts;
using caltevia.empower.DataClient.Plugins.Contracts.Logging;
using caltevia.empower.DataClient.Plugins.Contracts.Services;
using caltevia.empower.DataClient.Plugins.Shared.Tasks;
using System;
using System.Threading.Tasks;

namespace SamplePlugin
{
    /// <summary>
    ///     A sample plugin: it is initialized once it holds the logger and the services.
    /// </summary>
    public class SamplePlugin : MarshalByRefObject, IPlugin
    {
        public string Id => GetType().Assembly.GetName().Name;

        public string DisplayName => $"{Id} (sample)";

        public RemoteTask<bool> Initialize(IPluginLogger logger, IPluginServiceProvider services)
        {
#if FAILING
            return new RemoteTask<bool>(Task.FromResult(false));
#else
            return new RemoteTask<bool>(Task.FromResult(logger != null && services != null));
#endif
        }
    }
}
