/*
 * Client side of a pipe link: connects, accepts an optional logger, waits for the remote end to
 * close, and exposes an Invoker through IPipeInvokerHost.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    public interface IPipeClient<TRequesting> : IPipeInvokerHost<TRequesting>
        where TRequesting : class
    {
        Task ConnectAsync(CancellationToken cancellationToken = default);
        void SetLogger(Action<string> logger);
        Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default);
    }
}
