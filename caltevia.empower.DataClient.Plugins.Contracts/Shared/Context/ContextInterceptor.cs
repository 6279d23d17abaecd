namespace caltevia.empower.DataClient.Plugins.Shared.Context
{
    /// <summary>
    ///     Made in each plugin domain by the ContextInterceptorLoader, once the host-side
    ///     libraries are loaded there.
    /// </summary>
    public class ContextInterceptor
    {
    }
}
