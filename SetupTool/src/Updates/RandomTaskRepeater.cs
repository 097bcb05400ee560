using System;

namespace SetupTool.Updates
{
    /// <summary>
    /// Regular break of specified interval is bad from server statistics point of view:
    /// e.g. too many clients sent requests on 8:00 and then on 8:15, 8:30 etc
    /// Solution = add a bit of randomness to  the interval.
    /// </summary>
    internal class RandomTaskRepeater : TaskRepeater
    {
        /// <summary>
        /// Random's upper bound is exclusive, so intervals are whole minutes from 15 to 29.
        /// </summary>
        private static readonly Random rand = new Random((int)DateTime.Now.Ticks);
        private int repeat;
        private const int MinIntervalValueMinutes = 15;
        private const int MaxIntervalValueMinutes = 30;

        public RandomTaskRepeater(Action action, int repeatCount) : base(action) { repeat = repeatCount; }

        protected override bool ShallRepeat(Exception latestException, out TimeSpan interval)
        {
            if (latestException == null)
            {
                interval = GetFirstOrNextInterval();
                return true;
            }

            // int.MaxValue means retry forever. Otherwise, each failure uses up one of the allowed
            // retries; success never uses them up or restores them.
            if (repeat == int.MaxValue || repeat-- > 0)
            {
                interval = GetFirstOrNextInterval();
                return true;
            }

            interval = TimeSpan.FromSeconds(0);
            return false;
        }

        private TimeSpan GetFirstOrNextInterval()
        {
            return TimeSpan.FromMinutes(rand.Next(MinIntervalValueMinutes, MaxIntervalValueMinutes));
        }
    }
}
