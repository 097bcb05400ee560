/*
 * Sets a flag once no Reset call has come for two minutes, and logs how long each period lasted
 * between start, resets and disposal. The threading timer runs its callback on a pool thread. Once
 * set, the flag is never cleared; Reset only restarts the countdown.
 */
using System;
using NLog;

namespace DeviceDataProvider
{
    // Timer that marks FWU as expired after 2 minutes without reset
    internal class FwuTimer
    {
        private const int TIMEOUT = 1000 * 120; // 2 minutes
        private readonly System.Threading.Timer timer;
        private DateTime start;
        private bool expired = false;
        public bool Expired { get { return expired; } }
        private readonly Guid guid = Guid.NewGuid();
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public FwuTimer()
        {
            start = DateTime.Now;
            // The period equals the due time, so the callback repeats every 2 minutes until
            // disposal and sets the flag again each time.
            timer = new System.Threading.Timer(TimerCallback, null, TIMEOUT, TIMEOUT);
            logger.Trace($"Timer started <{guid}>");
        }

        private void TimerCallback(object state)
        {
            expired = true;
            logger.Trace($"Timer expired <{guid}>");
        }

        public void Reset()
        {
            timer.Change(TIMEOUT, TIMEOUT);
            logger.Trace($"Timer reset. Duration {(DateTime.Now - start).TotalSeconds:F2} seconds <{guid}>");
            start = DateTime.Now;
        }

        public void Dispose()
        {
            timer.Dispose();
            logger.Trace($"Timer disposed. Duration {(DateTime.Now - start).TotalSeconds:F2} seconds <{guid}>");
        }
    }
}
