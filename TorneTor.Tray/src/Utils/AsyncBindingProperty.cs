/*
 * Wraps a Task<T> so a view can bind to its state and result. The constructor stores the task and,
 * if it is still running, starts a watcher that raises one change for all properties once the task
 * ends in any way.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace TorneTor.Tray.Utils
{
    public partial class AsyncBindingProperty<T> : ObservableObject
    {
        [NotifyPropertyChangedFor(nameof(Status),
            nameof(IsCompleted),
            nameof(IsNotCompleted),
            nameof(IsCanceled),
            nameof(IsFaulted),
            nameof(Result))]
        [ObservableProperty]
        private Task<T> _task;

        public TaskStatus Status => Task.Status;

        public bool IsCompleted => Task.IsCompleted;

        public bool IsNotCompleted => !Task.IsCompleted;

        public bool IsCanceled => Task.IsCanceled;

        public bool IsFaulted => Task.IsFaulted;

        /// <summary>
        /// Yields default(T) unless the task ran to completion, so binding never throws on a
        /// faulted or canceled task.
        /// </summary>
        public T Result => Task.Status == TaskStatus.RanToCompletion ? Task.Result : default;

        public AsyncBindingProperty(Task<T> task)
        {
            Task = task;

            if (!task.IsCompleted)
            {
                WatchTaskAsync(task);
            }
        }

        private async Task WatchTaskAsync(Task<T> task)
        {
            try
            {
                await task;
            }
            catch { }
            // An empty property name tells bindings that every property may have changed.
            OnPropertyChanged(string.Empty);
        }
    }
}
