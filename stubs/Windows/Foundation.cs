// Stand-in for the Windows Runtime (Windows.Foundation): the async operation types that src/ awaits,
// backed by .NET tasks, and the System extensions that make them awaitable.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public interface IAsyncAction
    {
        Task AsTask();
    }

    public interface IAsyncOperation<TResult>
    {
        Task<TResult> AsTask();
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    internal class AsyncAction : IAsyncAction
    {
        private readonly Task task;
        internal AsyncAction(Task task) { this.task = task; }
        public Task AsTask() { return task; }
    }

    internal class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;
        internal AsyncOperation(Task<TResult> task) { this.task = task; }
        public Task<TResult> AsTask() { return task; }
    }
}

namespace Windows.Foundation.Collections
{
    using global::System.Collections.Generic;

    /// <summary>A string-keyed set of values; a missing key reads null.</summary>
    public interface IPropertySet : IDictionary<string, object>
    {
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation)
        {
            return operation.AsTask();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation)
        {
            return operation.AsTask().GetAwaiter();
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction action)
        {
            return action.AsTask().GetAwaiter();
        }
    }
}
