// Replacement for the PipeMethodCalls library, written for the TMount project.
// Framing and the background read loop shared by client and server.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    /// <summary>
    /// Sends and receives messages on one connected stream. Each message is a 4-byte little-endian
    /// payload length, one MessageType byte, then the payload. Writes are serialized by a lock;
    /// a background loop reads and hands each message to the request or response handler.
    /// </summary>
    internal sealed class PipeMessenger
    {
        private const int MaxPayloadLength = 64 * 1024 * 1024;

        private readonly Stream stream_;
        private readonly Action<string> log_;
        private readonly object writeLock_ = new object();
        private readonly TaskCompletionSource<PipeState> ended_ =
            new TaskCompletionSource<PipeState>(TaskCreationOptions.RunContinuationsAsynchronously);
        private volatile bool closing_;

        public PipeMessenger(Stream stream, Action<string> log)
        {
            stream_ = stream;
            log_ = log;
        }

        public IRequestHandler RequestHandler { get; set; }
        public IResponseHandler ResponseHandler { get; set; }

        /// <summary>
        /// Completes when the connection ends: Closed when the other end closed or Close was
        /// called, Faulted on a read error.
        /// </summary>
        public Task<PipeState> Ended
        {
            get { return ended_.Task; }
        }

        public void Start()
        {
            Task.Run(ReadLoopAsync);
        }

        public void Send(MessageType type, byte[] payload)
        {
            var buffer = new byte[5 + payload.Length];
            buffer[0] = (byte)payload.Length;
            buffer[1] = (byte)(payload.Length >> 8);
            buffer[2] = (byte)(payload.Length >> 16);
            buffer[3] = (byte)(payload.Length >> 24);
            buffer[4] = (byte)type;
            Buffer.BlockCopy(payload, 0, buffer, 5, payload.Length);
            try
            {
                lock (writeLock_)
                {
                    if (ended_.Task.IsCompleted)
                    {
                        throw new IOException("Pipe closed");
                    }
                    stream_.Write(buffer, 0, buffer.Length);
                    stream_.Flush();
                }
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // e.g. ObjectDisposedException when the stream was closed meanwhile
                throw new IOException("Pipe closed", ex);
            }
        }

        /// <summary>
        /// Closes the stream from this side; Ended completes as Closed.
        /// </summary>
        public void Close()
        {
            closing_ = true;
            try
            {
                stream_.Dispose();
            }
            catch (Exception ex)
            {
                Log("Pipe close: " + ex.Message);
            }
            // The pending read may not wake up on every runtime, so do not wait for it.
            ended_.TrySetResult(PipeState.Closed);
        }

        private async Task ReadLoopAsync()
        {
            PipeState end = PipeState.Closed;
            try
            {
                var header = new byte[5];
                while (true)
                {
                    int got = await ReadAsync(header).ConfigureAwait(false);
                    if (got == 0)
                    {
                        Log("Pipe closed by the other end");
                        break;
                    }
                    if (got < header.Length)
                    {
                        throw new EndOfStreamException("Pipe closed inside a message header");
                    }
                    int length = header[0] | header[1] << 8 | header[2] << 16 | header[3] << 24;
                    if (length < 0 || length > MaxPayloadLength)
                    {
                        throw new InvalidDataException("Bad message length " + length);
                    }
                    var payload = new byte[length];
                    if (await ReadAsync(payload).ConfigureAwait(false) < length)
                    {
                        throw new EndOfStreamException("Pipe closed inside a message");
                    }
                    Dispatch((MessageType)header[4], payload);
                }
            }
            catch (Exception ex)
            {
                if (!closing_)
                {
                    end = PipeState.Faulted;
                    Log("Pipe read failed: " + ex.GetType().FullName + ": " + ex.Message);
                }
            }
            ended_.TrySetResult(closing_ ? PipeState.Closed : end);
        }

        // Fills the buffer; returns fewer bytes only when the stream ends.
        private async Task<int> ReadAsync(byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int n = await stream_.ReadAsync(buffer, total, buffer.Length - total).ConfigureAwait(false);
                if (n <= 0)
                {
                    break;
                }
                total += n;
            }
            return total;
        }

        private void Dispatch(MessageType type, byte[] payload)
        {
            switch (type)
            {
                case MessageType.Request:
                    var request = SerializedPipeRequest.FromBytes(payload);
                    if (RequestHandler != null)
                    {
                        RequestHandler.HandleRequest(request);
                    }
                    else
                    {
                        Log("Ignored request " + request.MethodName + ": this side answers no calls");
                    }
                    break;
                case MessageType.Response:
                    var response = SerializedPipeResponse.FromBytes(payload);
                    if (ResponseHandler != null)
                    {
                        ResponseHandler.HandleResponse(response);
                    }
                    break;
                default:
                    throw new InvalidDataException("Unknown message type " + (int)type);
            }
        }

        /// <summary>
        /// A task that completes with <paramref name="task"/>, or as cancelled when the token
        /// cancels first.
        /// </summary>
        public static Task WaitAsync(Task task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled || task.IsCompleted)
            {
                return task;
            }
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            CancellationTokenRegistration registration = cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));
            task.ContinueWith(_ =>
            {
                registration.Dispose();
                tcs.TrySetResult(true);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return tcs.Task;
        }

        private void Log(string message)
        {
            if (log_ != null)
            {
                log_(message);
            }
        }
    }
}
