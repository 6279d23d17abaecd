using System;
using System.Threading;
using System.Threading.Tasks;

namespace caltevia.empower.DataClient.Plugins.Shared.Tasks
{
    /// <summary>
    ///     A plugin's task that crosses the AppDomain boundary: it stays in the plugin's domain
    ///     and the host reaches it through a remoting proxy.
    /// </summary>
    public class RemoteTask<T> : MarshalByRefObject
    {
        private readonly Task<T> _task;

        public RemoteTask(Task<T> task)
        {
            _task = task;
        }

        /// <summary>
        ///     Waits for the plugin's task and rethrows its exception.
        /// </summary>
        public T Result => _task.GetAwaiter().GetResult();
    }

    public static class RemoteTaskExtensions
    {
        /// <summary>
        ///     Waits for the remote task on a worker thread, so the host can await it; the token
        ///     cancels a wait that has not started yet.
        /// </summary>
        public static Task<T> Complete<T>(this RemoteTask<T> task, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.Run(() => task.Result, cancellationToken);
        }
    }
}
