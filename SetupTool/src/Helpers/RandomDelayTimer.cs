/*
 * A timer that raises Elapsed after a random first delay and then repeatedly, each wait being
 * Interval plus a random extra amount. The next wait is worked out after each handler returns, and
 * the time the handler took is taken off it. A wait longer than the maximum single timer interval
 * is split into chunks, and Elapsed is raised only after the last chunk. Start and Stop share a
 * lock with the rescheduling code, so a handler that is running when Stop is called does not start
 * the timer again.
 */
using System;
using System.Threading;

namespace SetupTool.Helpers
{
    public class RandomDelayTimer : IDisposable
    {
        /// <summary>
        /// Milliseconds still to wait before the next Elapsed; 0 means a new wait must be drawn.
        /// </summary>
        private double remainingInterval;

        private bool isWorking;

        private readonly Random rand = new Random();

        private readonly System.Timers.Timer timer = new System.Timers.Timer { AutoReset = false };

        /// <summary>
        /// Upper bound for a single System.Timers.Timer interval, which must fit in an Int32.
        /// </summary>
        protected int maxIntervalValue = int.MaxValue - 1;

        private readonly object isWorkingLock = new object();

        public TimeSpan Interval { get; set; } = TimeSpan.FromMilliseconds(100.0);

        public delegate void ElapsedEventHandler(RandomDelayTimer sender);

        public event ElapsedEventHandler Elapsed;

        public TimeSpan RandomFirstDelayLimitMin { get; set; }

        public TimeSpan RandomFirstDelayLimitMax { get; set; }

        public TimeSpan RandomIntervalDeltaLimit { get; set; }

        public RandomDelayTimer()
        {
            timer.Elapsed += TimerElapsed;
        }

        public bool Enabled
        {
            get
            {
                return isWorking;
            }
            set
            {
                if (value)
                    Start();
                else Stop();
            }
        }

        public void Start()
        {
            lock (isWorkingLock)
            {
                if (isWorking)
                {
                    return;
                }

                // Checked because Random.Next needs its lower bound to be no greater than its
                // upper bound.
                if (RandomFirstDelayLimitMin > RandomFirstDelayLimitMax)
                {
                    throw new InvalidOperationException(
                        $"{GetType().Name}: Value of {nameof(RandomFirstDelayLimitMax)} ({RandomFirstDelayLimitMax}) is less than value of {nameof(RandomFirstDelayLimitMin)} ({RandomFirstDelayLimitMin}).");
                }

                if (Interval.TotalMilliseconds == 0)
                {
                    throw new InvalidOperationException(GetType().Name + ": Value of Interval cannot be 0.");
                }

                isWorking = true;
            }

            // Random.Next leaves out the upper bound: with limits of 1000 and 3000 ms the first
            // delay is 1000 to 2999 ms, and equal limits give exactly that value.
            int interval = rand.Next((int) RandomFirstDelayLimitMin.TotalMilliseconds,
                (int) RandomFirstDelayLimitMax.TotalMilliseconds);
            if (interval == 0)
            {
                // A zero first delay raises Elapsed at once, on the thread that called Start.
                TimerElapsed(null, null);
            }
            else
            {
                timer.Interval = interval;
                timer.Start();
            }
        }

        public void Stop()
        {
            lock (isWorkingLock)
            {
                if (isWorking)
                {
                    timer.Stop();
                    isWorking = false;
                }
            }
        }

        private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            DateTime timeBegin = DateTime.Now;
            timer.Stop();

            try
            {
                // A value of 1 or more here means only one chunk of a split wait has passed, so
                // the timer is rescheduled without raising Elapsed.
                if (remainingInterval < 1)
                {
                    remainingInterval = 0;
                    Elapsed?.Invoke(this);
                }
            }
            finally
            {
                // Runs even if a handler throws, so an exception does not stop the timer.
                lock (isWorkingLock)
                {
                    if (isWorking)
                    {
                        if (remainingInterval == 0)
                        {
                            // Example: Interval 100 ms and a delta limit of 50 ms may draw 30,
                            // giving 130 ms; if the handler took 10 ms the timer is set to 120 ms.
                            // A delta limit of zero adds nothing.
                            int delta = rand.Next((int) RandomIntervalDeltaLimit.TotalMilliseconds);
                            remainingInterval = delta + Interval.TotalMilliseconds;
                        }

                        double timePassed = (DateTime.Now - timeBegin).TotalMilliseconds;
                        remainingInterval -= timePassed;
                        double intervalValue = RefreshRemainingIntervalAndGetCurrentInterval();
                        timer.Interval = intervalValue;
                        timer.Start();
                    }
                }
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }

        /// <summary>
        /// Takes the next timer interval out of remainingInterval. A 3,000,000,000 ms wait first
        /// yields int.MaxValue - 1 and keeps the rest for the next tick. A value below 1 ms, for
        /// example when the handler took longer than the wait, becomes 1 ms.
        /// </summary>
        private double RefreshRemainingIntervalAndGetCurrentInterval()
        {
            double interval;
            if (remainingInterval > maxIntervalValue)
            {
                interval = maxIntervalValue;
                remainingInterval -= maxIntervalValue;
            }
            else if (remainingInterval < 1)
            {
                interval = 1;
                remainingInterval = 0;
            }
            else
            {
                interval = remainingInterval;
                remainingInterval = 0;
            }

            return interval;
        }
    }
}
