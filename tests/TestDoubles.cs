/*
 * Provides test doubles: a log that records only errors, and empty plugin logger and service
 * classes derived from MarshalByRefObject so they can be handed to a plugin's AppDomain by
 * reference.
 */
using caltevia.Common.Core.Logging;
using caltevia.empower.DataClient.Plugins.Contracts.Logging;
using caltevia.empower.DataClient.Plugins.Contracts.Services;
using System;
using System.Collections.Generic;

namespace caltevia.empower.DataClient.Plugins.Host.Tests
{
    internal class RecordingLog : ILogWrapper
    {
        /// <summary>
        /// Error texts in call order; trace and warnings are dropped.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        public void Trace(string message) { }
        public void Warn(string message) { }
        public void Error(string message) => Errors.Add(message);
        public void Error(Exception exception) => Errors.Add(exception.ToString());
    }

    internal class PluginLogger : MarshalByRefObject, IPluginLogger
    {
    }

    internal class PluginServices : MarshalByRefObject, IPluginServiceProvider
    {
    }
}
