using System;

namespace SetupTool.Updates
{
    public class ExponentialBackoffTaskRepeater : TaskRepeater
    {
        public TimeSpan Timeslot { get; set; } = TimeSpan.FromMilliseconds(0);

        public int MaxRepeatCount { get; set; } = int.MaxValue;

        public TimeSpan MaxDelay { get; set; } = TimeSpan.MaxValue;

        private int repeatCount;
        private TimeSpan lastInterval;

        public ExponentialBackoffTaskRepeater(Action action) : base(action) { }

        /// <summary>
        /// Determines if the action should repeat based on the exception (if any) and repeat count.
        /// </summary>
        /// <param name="latestException">The exception from the most recent execution, or null if there was no exception.</param>
        /// <param name="interval">The time to wait before the next execution if repeating.</param>
        /// <returns>true if the action should be repeated; otherwise, false.</returns>
        protected override bool ShallRepeat(Exception latestException, out TimeSpan interval)
        {
            // If there is no exception, repeat with zero interval
            if (latestException == null)
            {
                interval = TimeSpan.FromMilliseconds(0);
                return true;
            }

            // Do not repeat when run out of allowed count
            if (repeatCount >= MaxRepeatCount)
            {
                interval = TimeSpan.FromMilliseconds(0);
                return false;
            }

            // First retry occurs on same time slot of base type TaskRepeater, overwise use exponential backoff
            if (repeatCount++ == 0)
            {
                lastInterval = interval = Timeslot;
                return true;
            }

            var newInterval = TimeSpan.FromMilliseconds(lastInterval.TotalMilliseconds * 2);
            if (newInterval <= MaxDelay)
            {
                lastInterval = newInterval;
            }

            interval = lastInterval;

            return true;
        }

        protected override void ValidateStart()
        {
            if (MaxRepeatCount < 0)
                throw new InvalidOperationException($"'{nameof(MaxRepeatCount)}' must be a not negaitive value");

            base.ValidateStart();
            // The count is reset only after the base checks pass, so a restart begins again from
            // Timeslot.
            repeatCount = 0;
        }
    }
}
