// Replacement for the PipeMethodCalls library, written for the TMount project.
// The server end of the pipe: accepts one client and answers its calls.
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    /// <summary>
    /// One server instance serves one client. Several instances of the same name may exist at
    /// once (one per connected client). Calls go from the client to this side only; each is run
    /// on the object returned by the handler factory.
    /// </summary>
    public class PipeServer<THandling> : IPipeServer
        where THandling : class
    {
        private readonly IPipeSerializer serializer_;
        private readonly string pipeName_;
        private readonly Func<THandling> handlerFactory_;
        private readonly TaskCompletionSource<bool> closed_ =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<bool> disposing_ =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly object sync_ = new object();
        private NamedPipeServerStream stream_;
        private PipeMessenger messenger_;
        private Action<string> logger_;
        private volatile PipeState state_ = PipeState.NotOpened;
        private volatile bool disposed_;

        public PipeServer(IPipeSerializer serializer, string pipeName, Func<THandling> handlerFactory)
        {
            serializer_ = serializer;
            pipeName_ = pipeName;
            handlerFactory_ = handlerFactory;
        }

        public PipeState State
        {
            get { return state_; }
        }

        public void SetLogger(Action<string> logger)
        {
            logger_ = logger;
        }

        /// <summary>
        /// Opens this server instance and waits for a client. A cancelled token ends the wait
        /// with OperationCanceledException and disposes this server.
        /// </summary>
        public async Task WaitForConnectionAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            NamedPipeServerStream stream;
            lock (sync_)
            {
                if (disposed_)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                if (stream_ != null)
                {
                    throw new InvalidOperationException("The pipe server is already waiting or connected");
                }
                stream = new NamedPipeServerStream(pipeName_, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                stream_ = stream;
            }

            Task wait = stream.WaitForConnectionAsync(cancellationToken);
            // Mono does not end a pending WaitForConnectionAsync on cancellation (nor always on
            // Dispose), so the wait is given up when the token cancels or this server is disposed.
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(() => cancelled.TrySetResult(true)))
            {
                if (await Task.WhenAny(wait, cancelled.Task, disposing_.Task).ConfigureAwait(false) != wait)
                {
                    // If the abandoned wait still accepts a client later, that connection is
                    // closed at once instead of being left unserved.
                    wait.ContinueWith(t =>
                    {
                        var unused = t.Exception;
                        stream.Dispose();
                    });
                    Dispose();
                    cancellationToken.ThrowIfCancellationRequested();
                    throw new ObjectDisposedException(GetType().Name);
                }
            }
            try
            {
                await wait.ConfigureAwait(false);
            }
            catch
            {
                Dispose();
                throw;
            }

            PipeMessenger messenger;
            lock (sync_)
            {
                if (disposed_)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
                messenger = new PipeMessenger(stream, Log);
                messenger.RequestHandler = new RequestHandler<THandling>(serializer_, handlerFactory_, messenger, Log);
                messenger_ = messenger;
                state_ = PipeState.Connected;
            }
            messenger.Ended.ContinueWith(t =>
            {
                state_ = disposed_ ? PipeState.Closed : t.Result;
                closed_.TrySetResult(true);
            }, TaskContinuationOptions.ExecuteSynchronously);
            messenger.Start();
            Log("Pipe client connected: " + pipeName_);
        }

        /// <summary>
        /// Completes when the client closes its end, or when this server is disposed.
        /// </summary>
        public Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default)
        {
            return PipeMessenger.WaitAsync(closed_.Task, cancellationToken);
        }

        public void Dispose()
        {
            PipeMessenger messenger;
            NamedPipeServerStream stream;
            lock (sync_)
            {
                if (disposed_)
                {
                    return;
                }
                disposed_ = true;
                messenger = messenger_;
                stream = stream_;
            }
            state_ = PipeState.Closed;
            disposing_.TrySetResult(true);
            if (messenger != null)
            {
                messenger.Close();
            }
            else if (stream != null)
            {
                stream.Dispose();
            }
            closed_.TrySetResult(true);
        }

        private void Log(string message)
        {
            Action<string> logger = logger_;
            if (logger != null)
            {
                logger(message);
            }
        }
    }
}
