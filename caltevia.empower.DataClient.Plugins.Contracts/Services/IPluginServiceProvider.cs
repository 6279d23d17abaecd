namespace caltevia.empower.DataClient.Plugins.Contracts.Services
{
    /// <summary>
    ///     The application's services offered to plugins; across AppDomains the implementation
    ///     is a MarshalByRefObject.
    /// </summary>
    public interface IPluginServiceProvider
    {
    }
}
