/*
 * Abstracts an awaitable delay of a given TimeSpan behind an interface, so any implementation can
 * supply the waiting.
 */
using System;
using System.Threading.Tasks;

namespace SetupTool.Helpers
{
    public interface IDelayer
    {
        Task Delay(TimeSpan delay);
    }
}
