using System;

namespace caltevia.Common.Core.Logging
{
    /// <summary>
    ///     The application's log, handed in by the host library's caller.
    /// </summary>
    public interface ILogWrapper
    {
        void Trace(string message);
        void Warn(string message);
        void Error(string message);
        void Error(Exception exception);
    }
}
