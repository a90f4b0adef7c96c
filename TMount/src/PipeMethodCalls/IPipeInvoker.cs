/*
 * Runs calls on a TRequesting object given as expression trees, each with an optional cancellation
 * token.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace PipeMethodCalls
{
    public interface IPipeInvoker<TRequesting>
        where TRequesting : class
    {
        /// <summary>
        /// Four overloads cover void, Task, Task&lt;TResult&gt; and plain-result calls. All four
        /// return a Task, so even synchronous target methods are awaited by the caller.
        /// </summary>
        Task InvokeAsync(
            Expression<Action<TRequesting>> expression,
            CancellationToken cancellationToken = default);

        Task InvokeAsync(
            Expression<Func<TRequesting, Task>> expression,
            CancellationToken cancellationToken = default);

        Task<TResult> InvokeAsync<TResult>(
            Expression<Func<TRequesting, Task<TResult>>> expression,
            CancellationToken cancellationToken = default);

        Task<TResult> InvokeAsync<TResult>(
            Expression<Func<TRequesting, TResult>> expression,
            CancellationToken cancellationToken = default);
    }
}
