/*
 * Implements IDelayer on top of Task.Delay.
 */
using System;
using System.Threading.Tasks;

namespace SetupTool.Helpers
{
    internal class TaskDelayer : IDelayer
    {
        public async Task Delay(TimeSpan delay) => await Task.Delay(delay);
    }
}
