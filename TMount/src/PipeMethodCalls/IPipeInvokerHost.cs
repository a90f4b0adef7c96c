/*
 * Exposes the invoker used to call methods on a TRequesting object.
 */
namespace PipeMethodCalls
{
    public interface IPipeInvokerHost<TRequesting>
        where TRequesting : class
    {
        IPipeInvoker<TRequesting> Invoker { get; }
    }
}
