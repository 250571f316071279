/*
 * Stand-in for the Windows Runtime's Windows.Foundation asynchronous operations, as the .NET
 * projection shows them to C#, where there is no Windows: only the members the desktop host calls.
 * Every operation here is finished when it is handed out.
 */
using System;

namespace Windows.Foundation {
    public enum AsyncStatus {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncInfo {
        void Close();
    }

    public interface IAsyncOperation<TResult> : IAsyncInfo {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        TResult GetResults();
    }

    /// <summary>
    /// An operation that has already completed with its result: as in the Windows Runtime, a
    /// Completed handler set on a finished operation runs at once, and after Close the results are
    /// gone.
    /// </summary>
    internal sealed class FinishedOperation<TResult> : IAsyncOperation<TResult> {
        private readonly TResult result;
        private AsyncOperationCompletedHandler<TResult> completed;
        private bool closed;

        internal FinishedOperation(TResult result) {
            this.result = result;
        }

        public AsyncOperationCompletedHandler<TResult> Completed {
            get { return completed; }
            set {
                completed = value;
                value?.Invoke(this, AsyncStatus.Completed);
            }
        }

        public TResult GetResults() {
            if (closed) throw new InvalidOperationException("Der asynchrone Vorgang ist bereits geschlossen.");
            return result;
        }

        public void Close() {
            closed = true;
        }
    }
}
