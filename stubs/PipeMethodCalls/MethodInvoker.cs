// Replacement for the PipeMethodCalls library, written for the TMount project.
// Client side: turns an expression into a request and waits for its response.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    /// <summary>
    /// Sends calls described by expressions such as <c>x => x.Method(a, b)</c>. The arguments are
    /// evaluated here and serialized one by one; each pending call waits for the response with
    /// its call id, for its token to cancel, or for the connection to end.
    /// </summary>
    internal sealed class MethodInvoker<TRequesting> : IPipeInvoker<TRequesting>, IResponseHandler
        where TRequesting : class
    {
        private readonly IPipeSerializer serializer_;
        private readonly ConcurrentDictionary<int, TaskCompletionSource<SerializedPipeResponse>> pending_ =
            new ConcurrentDictionary<int, TaskCompletionSource<SerializedPipeResponse>>();
        private volatile PipeMessenger messenger_;
        private int lastCallId_;

        public MethodInvoker(IPipeSerializer serializer)
        {
            serializer_ = serializer;
        }

        /// <summary>
        /// Sends through this connection from now on; calls still pending when it ends fail.
        /// </summary>
        public void Attach(PipeMessenger messenger)
        {
            messenger_ = messenger;
            messenger.Ended.ContinueWith(_ => FailAll(), TaskContinuationOptions.ExecuteSynchronously);
        }

        public async Task InvokeAsync(Expression<Action<TRequesting>> expression, CancellationToken cancellationToken = default)
        {
            await CallAsync(expression, cancellationToken).ConfigureAwait(false);
        }

        public async Task InvokeAsync(Expression<Func<TRequesting, Task>> expression, CancellationToken cancellationToken = default)
        {
            await CallAsync(expression, cancellationToken).ConfigureAwait(false);
        }

        public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, Task<TResult>>> expression, CancellationToken cancellationToken = default)
        {
            return Result<TResult>(await CallAsync(expression, cancellationToken).ConfigureAwait(false));
        }

        public async Task<TResult> InvokeAsync<TResult>(Expression<Func<TRequesting, TResult>> expression, CancellationToken cancellationToken = default)
        {
            return Result<TResult>(await CallAsync(expression, cancellationToken).ConfigureAwait(false));
        }

        public void HandleResponse(SerializedPipeResponse response)
        {
            TaskCompletionSource<SerializedPipeResponse> tcs;
            // A response to a call that was cancelled meanwhile finds nothing and is dropped.
            if (pending_.TryRemove(response.CallId, out tcs))
            {
                tcs.TrySetResult(response);
            }
        }

        /// <summary>
        /// Fails every pending call with IOException "Pipe closed".
        /// </summary>
        public void FailAll()
        {
            foreach (int id in pending_.Keys)
            {
                TaskCompletionSource<SerializedPipeResponse> tcs;
                if (pending_.TryRemove(id, out tcs))
                {
                    tcs.TrySetException(new IOException("Pipe closed"));
                }
            }
        }

        private TResult Result<TResult>(SerializedPipeResponse response)
        {
            if (response.Data == null)
            {
                return default(TResult);
            }
            return (TResult)serializer_.Deserialize(response.Data, typeof(TResult));
        }

        private async Task<SerializedPipeResponse> CallAsync(LambdaExpression expression, CancellationToken cancellationToken)
        {
            var call = expression.Body as MethodCallExpression;
            if (call == null)
            {
                throw new ArgumentException("The expression must be a method call, e.g. x => x.Method(args)");
            }
            cancellationToken.ThrowIfCancellationRequested();
            PipeMessenger messenger = messenger_;
            if (messenger == null || messenger.Ended.IsCompleted)
            {
                throw new IOException("Pipe is not connected");
            }

            var request = new SerializedPipeRequest
            {
                CallId = Interlocked.Increment(ref lastCallId_),
                MethodName = call.Method.Name,
                Arguments = new byte[call.Arguments.Count][]
            };
            for (int i = 0; i < call.Arguments.Count; i++)
            {
                request.Arguments[i] = serializer_.Serialize(Evaluate(call.Arguments[i]));
            }

            int id = request.CallId;
            var tcs = new TaskCompletionSource<SerializedPipeResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending_[id] = tcs;
            SerializedPipeResponse response;
            using (cancellationToken.Register(() =>
            {
                TaskCompletionSource<SerializedPipeResponse> mine;
                if (pending_.TryRemove(id, out mine))
                {
                    mine.TrySetCanceled(cancellationToken);
                }
            }))
            {
                try
                {
                    messenger.Send(MessageType.Request, request.ToBytes());
                }
                catch
                {
                    pending_.TryRemove(id, out _);
                    throw;
                }
                // The connection may have ended before this call was registered.
                if (messenger.Ended.IsCompleted)
                {
                    FailAll();
                }
                response = await tcs.Task.ConfigureAwait(false);
            }

            if (!response.Succeeded)
            {
                throw new PipeInvokeFailedException(response.Error);
            }
            return response;
        }

        // Arguments are usually closures over locals, so each is compiled and run to get its value.
        private static object Evaluate(Expression argument)
        {
            var constant = argument as ConstantExpression;
            if (constant != null)
            {
                return constant.Value;
            }
            return Expression.Lambda<Func<object>>(Expression.Convert(argument, typeof(object))).Compile()();
        }
    }
}
