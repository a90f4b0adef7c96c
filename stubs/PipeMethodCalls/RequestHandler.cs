// Replacement for the PipeMethodCalls library, written for the TMount project.
// Server side: runs each incoming request on the handler object and sends the response.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    /// <summary>
    /// Finds the method on THandling by name and parameter count, deserializes each argument to
    /// its parameter type and runs it on the object from the factory. Every call runs on its own
    /// task and thread, so a long call does not hold up the others.
    /// </summary>
    internal sealed class RequestHandler<THandling> : IRequestHandler
        where THandling : class
    {
        private readonly IPipeSerializer serializer_;
        private readonly Func<THandling> handlerFactory_;
        private readonly PipeMessenger messenger_;
        private readonly Action<string> log_;

        public RequestHandler(IPipeSerializer serializer, Func<THandling> handlerFactory, PipeMessenger messenger, Action<string> log)
        {
            serializer_ = serializer;
            handlerFactory_ = handlerFactory;
            messenger_ = messenger;
            log_ = log;
        }

        public void HandleRequest(SerializedPipeRequest request)
        {
            // LongRunning gives the call its own thread, so a call that blocks for long (a slew)
            // neither delays other calls nor starves the thread pool the read loops run on.
            Task.Factory.StartNew(() => RunAsync(request), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private async Task RunAsync(SerializedPipeRequest request)
        {
            SerializedPipeResponse response;
            try
            {
                MethodInfo method = FindMethod(request.MethodName, request.Arguments.Length);
                ParameterInfo[] parameters = method.GetParameters();
                var args = new object[parameters.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    byte[] data = request.Arguments[i];
                    args[i] = data == null ? null : serializer_.Deserialize(data, parameters[i].ParameterType);
                }

                THandling target = handlerFactory_();
                if (target == null)
                {
                    throw new InvalidOperationException("No object to run " + method.Name + " on");
                }
                object result = method.Invoke(target, args);

                Type returnType = method.ReturnType;
                if (typeof(Task).IsAssignableFrom(returnType))
                {
                    await ((Task)result).ConfigureAwait(false);
                    result = returnType.IsGenericType ? returnType.GetProperty("Result").GetValue(result) : null;
                    returnType = returnType.IsGenericType ? returnType.GetGenericArguments()[0] : typeof(void);
                }
                response = SerializedPipeResponse.Success(request.CallId,
                    returnType == typeof(void) ? null : serializer_.Serialize(result));
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                response = SerializedPipeResponse.Failure(request.CallId, ex.GetType().FullName + ": " + ex.Message);
            }

            try
            {
                messenger_.Send(MessageType.Response, response.ToBytes());
            }
            catch (Exception ex)
            {
                Log("Could not answer " + request.MethodName + ": " + ex.Message);
            }
        }

        private static MethodInfo FindMethod(string name, int parameterCount)
        {
            Type type = typeof(THandling);
            foreach (Type t in new[] { type }.Concat(type.GetInterfaces()))
            {
                foreach (MethodInfo method in t.GetMethods())
                {
                    if (method.Name == name && method.GetParameters().Length == parameterCount)
                    {
                        return method;
                    }
                }
            }
            throw new MissingMethodException(type.FullName, name);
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
