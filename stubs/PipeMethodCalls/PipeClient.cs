// Replacement for the PipeMethodCalls library, written for the TMount project.
// The client end of the pipe: connects and sends calls through its Invoker.
using System;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    /// <summary>
    /// Connects to a PipeServer of the same name and calls methods of TRequesting on it.
    /// State is NotOpened until connected, Connected, then Closed when either end closes
    /// (Faulted after a read error).
    /// </summary>
    public class PipeClient<TRequesting> : IPipeClient<TRequesting>, IDisposable
        where TRequesting : class
    {
        private readonly string pipeName_;
        private readonly MethodInvoker<TRequesting> invoker_;
        private readonly TaskCompletionSource<bool> closed_ =
            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly object sync_ = new object();
        private PipeMessenger messenger_;
        private Action<string> logger_;
        private volatile PipeState state_ = PipeState.NotOpened;
        private volatile bool disposed_;

        public PipeClient(IPipeSerializer serializer, string pipeName)
        {
            pipeName_ = pipeName;
            invoker_ = new MethodInvoker<TRequesting>(serializer);
        }

        public PipeState State
        {
            get { return state_; }
        }

        public IPipeInvoker<TRequesting> Invoker
        {
            get { return invoker_; }
        }

        public void SetLogger(Action<string> logger)
        {
            logger_ = logger;
        }

        /// <summary>
        /// Connects, retrying until a server of this name accepts or the token cancels; on
        /// cancellation the task ends cancelled and State stays NotOpened.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken = default)
        {
            if (disposed_)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
            if (state_ != PipeState.NotOpened)
            {
                throw new InvalidOperationException("The pipe client is already connected or closed");
            }

            var stream = new NamedPipeClientStream(".", pipeName_, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // Connect with short timeouts in a loop so the token is checked in between; this
                // works the same on .NET Framework and on Mono.
                await Task.Run(() =>
                {
                    while (true)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (disposed_)
                        {
                            throw new ObjectDisposedException(GetType().Name);
                        }
                        try
                        {
                            stream.Connect(100);
                            return;
                        }
                        catch (TimeoutException)
                        {
                        }
                    }
                }).ConfigureAwait(false);
            }
            catch
            {
                stream.Dispose();
                throw;
            }

            PipeMessenger messenger;
            lock (sync_)
            {
                if (disposed_)
                {
                    stream.Dispose();
                    throw new ObjectDisposedException(GetType().Name);
                }
                messenger = new PipeMessenger(stream, Log);
                messenger.ResponseHandler = invoker_;
                invoker_.Attach(messenger);
                messenger_ = messenger;
                state_ = PipeState.Connected;
            }
            messenger.Ended.ContinueWith(t =>
            {
                state_ = disposed_ ? PipeState.Closed : t.Result;
                closed_.TrySetResult(true);
            }, TaskContinuationOptions.ExecuteSynchronously);
            messenger.Start();
            Log("Pipe connected: " + pipeName_);
        }

        /// <summary>
        /// Completes when the connection ends, from the server's side or by Dispose.
        /// </summary>
        public Task WaitForRemotePipeCloseAsync(CancellationToken cancellationToken = default)
        {
            return PipeMessenger.WaitAsync(closed_.Task, cancellationToken);
        }

        public void Dispose()
        {
            PipeMessenger messenger;
            lock (sync_)
            {
                if (disposed_)
                {
                    return;
                }
                disposed_ = true;
                messenger = messenger_;
            }
            state_ = PipeState.Closed;
            if (messenger != null)
            {
                messenger.Close();
            }
            invoker_.FailAll();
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
