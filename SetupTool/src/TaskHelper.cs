/*
 * Awaits a task but throws TimeoutException if the given delay ends first. It does not cancel the
 * task, which keeps running; otherwise it returns the task's result or rethrows its exception.
 */
using System;
using System.Threading.Tasks;
using NLog;

namespace SetupTool
{
    public static class TaskHelper 
    {
        public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            Task timeoutTask = Task.Delay(timeout);
            if (await Task.WhenAny(task, timeoutTask).ConfigureAwait(false) == timeoutTask)
            {
                throw new TimeoutException();
            }

            return await task;
        }
    }
}
