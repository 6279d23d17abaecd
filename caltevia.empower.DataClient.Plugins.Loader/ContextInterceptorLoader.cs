using caltevia.empower.DataClient.Plugins.Shared.Context;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace caltevia.empower.DataClient.Plugins.Loader
{
    /// <summary>
    ///     Created first in a plugin domain: loads the host-side libraries from their full paths
    ///     and makes the ContextInterceptor there.
    /// </summary>
    public class ContextInterceptorLoader : MarshalByRefObject
    {
        private readonly ContextInterceptor _interceptor;

        public ContextInterceptorLoader(List<string> fileNames)
        {
            foreach (var fileName in fileNames)
            {
                Assembly.LoadFrom(fileName);
            }

            _interceptor = new ContextInterceptor();
        }
    }
}
