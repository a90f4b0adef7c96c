// Replacement for the PipeMethodCalls library, written for the TMount project.
// Shorthands that call through a host's Invoker, e.g. pipe.InvokeAsync<IMount>(x => x.Stop(), token).
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using PipeMethodCalls;

/// <summary>
/// Declared in the global namespace, not in PipeMethodCalls, so that it is found from every file
/// without a using directive: Mount.cs names the pipe types fully qualified and has no
/// "using PipeMethodCalls;".
/// </summary>
public static class PipeInvokerHostExtensions
{
    /// <summary>
    /// Calls a void method on the remote object.
    /// </summary>
    public static Task InvokeAsync<TRequesting>(this IPipeInvokerHost<TRequesting> host,
        Expression<Action<TRequesting>> expression, CancellationToken cancellationToken = default)
        where TRequesting : class
    {
        return host.Invoker.InvokeAsync(expression, cancellationToken);
    }

    /// <summary>
    /// Calls a method on the remote object and returns its result.
    /// </summary>
    public static Task<TResult> InvokeAsync<TRequesting, TResult>(this IPipeInvokerHost<TRequesting> host,
        Expression<Func<TRequesting, TResult>> expression, CancellationToken cancellationToken = default)
        where TRequesting : class
    {
        return host.Invoker.InvokeAsync<TResult>(expression, cancellationToken);
    }
}
