using caltevia.Common.Core.Logging;
using caltevia.empower.DataClient.Plugins.Contracts;
using caltevia.empower.DataClient.Plugins.Contracts.Logging;
using caltevia.empower.DataClient.Plugins.Contracts.Services;
using caltevia.empower.DataClient.Plugins.Host;
using System;

namespace PluginHostExample
{
    /// <summary>
    ///     Plays the host application: registers each plugin named on the command line, through
    ///     PluginHost on net48 and DotNetCorePluginHost on net10.0.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
#if NET48
            using (var host = new PluginHost(new PluginPathsProvider(), displayName => new ConsolePluginLogger(),
                new ConsoleLogWrapper(), new PluginServiceProvider()))
            {
                RegisterAll(host, args);
            }
#else
            RegisterAll(new DotNetCorePluginHost(displayName => new ConsolePluginLogger(),
                new ConsoleLogWrapper(), new PluginServiceProvider()), args);
#endif
        }

        private static void RegisterAll(IPluginHost host, string[] args)
        {
            foreach (var assemblyName in args)
            {
                var plugin = host.RegisterPlugin(assemblyName).Result;
                Console.WriteLine(plugin == null
                    ? $"{assemblyName}: not registered"
                    : $"{assemblyName}: Id {plugin.Id}, DisplayName {plugin.DisplayName}");
                Console.WriteLine($"  by assembly name: {host.GetPluginByAssemblyName(assemblyName)?.DisplayName ?? "none"}");
                Console.WriteLine($"  by id: {(plugin == null ? "none" : host.GetPluginById(plugin.Id)?.DisplayName)}");
            }
        }
    }

    public class ConsoleLogWrapper : ILogWrapper
    {
        public void Trace(string message) => Console.WriteLine($"[trace] {message}");
        public void Warn(string message) => Console.WriteLine($"[warn] {message}");
        public void Error(string message) => Console.WriteLine($"[error] {message}");
        public void Error(Exception exception) => Console.WriteLine($"[error] {exception}");
    }

    public class ConsolePluginLogger : MarshalByRefObject, IPluginLogger
    {
    }

    public class PluginServiceProvider : MarshalByRefObject, IPluginServiceProvider
    {
    }
}
