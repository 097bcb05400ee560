/*
 * Runs an action on a new task after a delay chosen by ShallRepeat, which subclasses implement.
 * Start calls ValidateStart, then ShallRepeat(null) for the first delay. After that, only a thrown
 * exception leads to another ShallRepeat call and run, so a run that returns normally ends the
 * chain.
 */
namespace SetupTool.Updates
{
    public abstract class TaskRepeater
    {
        private readonly Action rollingAction;
        protected abstract bool ShallRepeat(Exception latestException, out TimeSpan interval);

        private IDelayer delayer = new TaskDelayer();

        public TaskRepeater(Action action)
        {
            this.rollingAction = action;
        }

        public void Start()
        {
            ValidateStart();
            PushTask(null);
        }

        /// <summary>
        /// Swaps the delayer; it must be called before Start to affect the first delay.
        /// </summary>
        public void MockDelayer(IDelayer delayer)
        {
            this.delayer = delayer;
        }

        protected virtual void ValidateStart()
        {
        }

        private void PushTask(Exception latestException)
        {
            if (ShallRepeat(latestException, out TimeSpan interval))
            {
                var task = new Task(async () => await RepeatAction(interval));
                task.Start();
            }
        }

        private async Task RepeatAction(TimeSpan interval)
        {
            await delayer.Delay(interval);
            try
            {
                this.rollingAction();
            }
            catch (Exception ex)
            {
                PushTask(ex);
            }
        }
    }
}
