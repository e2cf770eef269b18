using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PrideVex
{
    /// <summary>
    /// Содержит расширения для асинхронных задач, позволяющие отменить их 
    /// </summary>
    public static class TaskExtensions
    {
        /// <summary>
        /// Возвращает задачу, которая завершается вместе с исходной либо отменяется при отмене токена
        /// </summary>
        /// <param name="task">Исходная задача</param>
        /// <param name="token">Токен отмены</param>
        public static Task<T> AsCancellable<T>(this Task<T> task, CancellationToken token)
        {
            // A token that can never be canceled adds nothing, so the original task is returned.
            if (!token.CanBeCanceled) return task;
            // this task completion source will be used to decouple task and token completion
            var tcs = new TaskCompletionSource<T>();
            // register to token cancellation request
            token.Register(() => tcs.TrySetCanceled());

            // set up continuation to 'link' the new task with the original one
            task.ContinueWith(t =>
            {
                // TrySet* keeps whichever of cancel or completion came first; the later one is
                // ignored, not thrown.
                if (task.IsCanceled) tcs.TrySetCanceled();
                else if (task.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                else tcs.TrySetResult(t.Result);
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            return tcs.Task;
        }
    }
}
