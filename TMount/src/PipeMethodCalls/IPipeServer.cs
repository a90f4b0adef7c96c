/*
 * Server side of a pipe link: waits for a client, logs optionally, waits for remote close, and is
 * disposable.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    public interface IPipeServer : IDisposable
    {
        void SetLogger(Action<string> logger);
        Task WaitForConnectionAsync(CancellationToken cancellationToken = default);
        Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default);
    }
}
