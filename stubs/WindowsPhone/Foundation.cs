// Stand-in for the Windows Phone 8.1 SDK: Windows.Foundation's async operations over .NET tasks,
// the property sets, and the System.WindowsRuntimeSystemExtensions that await them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3,
    }

    /// <summary>The runtime's event handler shape, used by the XAML runtime's ContentDialog events.</summary>
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public interface IAsyncOperation<TResult>
    {
        /// <summary>Runs when the operation ends; at once if it already has.</summary>
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
    }

    public interface IAsyncAction
    {
    }

    /// <summary>Wraps tasks as the runtime's async operations.</summary>
    internal static class AsyncInfo
    {
        internal static IAsyncOperation<T> From<T>(Task<T> task)
        {
            return new AsyncOperation<T>(task);
        }

        internal static IAsyncAction From(Task task)
        {
            return new AsyncAction(task);
        }
    }

    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        private AsyncOperationCompletedHandler<TResult> completed;

        public AsyncOperation(Task<TResult> task)
        {
            Task = task;
        }

        public Task<TResult> Task { get; private set; }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            // Each assignment adds another continuation, so an earlier handler still runs; the
            // runtime accepts Completed only once and rejects a second assignment.
            set
            {
                completed = value;
                Task.ContinueWith(t => value(this, t.IsCanceled ? AsyncStatus.Canceled : t.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed),
                    TaskContinuationOptions.ExecuteSynchronously);
            }
        }
    }

    internal sealed class AsyncAction : IAsyncAction
    {
        public AsyncAction(Task task)
        {
            Task = task;
        }

        public Task Task { get; private set; }
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }

    public sealed class ValueSet : Dictionary<string, object>, IPropertySet
    {
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source)
        {
            // Works only on instances that AsyncInfo made; any other IAsyncAction throws
            // InvalidCastException, unlike the platform's AsTask.
            return ((AsyncAction)source).Task;
        }

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
        {
            return ((AsyncOperation<TResult>)source).Task;
        }

        public static TaskAwaiter GetAwaiter(this IAsyncAction source)
        {
            return source.AsTask().GetAwaiter();
        }

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
