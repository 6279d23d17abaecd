namespace caltevia.empower.DataClient.Plugins.Contracts.Logging
{
    /// <summary>
    ///     The log a plugin writes to, made by the application for each plugin; across
    ///     AppDomains the implementation is a MarshalByRefObject.
    /// </summary>
    public interface IPluginLogger
    {
    }
}
