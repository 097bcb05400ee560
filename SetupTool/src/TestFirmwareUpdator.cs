/*
 * Simulates a firmware update for tests. A background task walks a table of update states and
 * percentages, holding each for 2 seconds. At DeviceRestarting it unplugs the device from the test
 * provider and plugs it back in after 6 seconds. GetUpdateState reports the latest state and
 * percent the task wrote, and StopUpdate cancels the run, which is checked only between steps.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using NLog;
using DeviceDataProvider;

namespace SetupTool
{
    public class TestFirmwareUpdator
    {
        private CancellationTokenSource cts;
        private FirmwareUpdateState currentStatus;
        private int currentPercent;
        private DeviceDataProvider.DeviceID deviceIPUI;

        public void StartUpdate(DeviceDataProvider.DeviceID deviceId, TestDeviceDataProvider provider)
        {
            // A simulated update still running is stopped, so only the newest one can be.
            cts?.Cancel();
            cts = new CancellationTokenSource();
            var token = cts.Token;

            // Passing the token means a run cancelled before it is scheduled never starts.
            Task.Run(() =>
            {
                // Define the sequence of states and their corresponding percentages
                Dictionary<FirmwareUpdateState, int> sequence = new Dictionary<FirmwareUpdateState, int>
                {
                    { FirmwareUpdateState.Unknown, 0 },
                    { FirmwareUpdateState.UpdatePending, 1 },
                    { FirmwareUpdateState.Checking, 10 },
                    { FirmwareUpdateState.Erasing, 30 },
                    { FirmwareUpdateState.Writing, 60 },
                    { FirmwareUpdateState.Verifying, 80 },
                    { FirmwareUpdateState.DeviceRestarting, 99 },
                    { FirmwareUpdateState.UpToDate, 100 }
                };
                foreach (var step in sequence)
                {
                    // Checked only here, so a stop takes effect after the current step's sleep, up
                    // to 8 seconds at the restart step.
                    if (token.IsCancellationRequested)
                        break;
                    currentStatus = step.Key;
                    currentPercent = step.Value;
                    if (currentStatus == FirmwareUpdateState.DeviceRestarting)
                    {
                        provider.UnplugDevice(deviceId);
                        Thread.Sleep(6000);
                        provider.PlugInDevice(deviceId);
                    }

                    Thread.Sleep(2000);
                }
            }, token);

            // The task restarts the device it was started for, whatever these fields say later.
            deviceIPUI = deviceId;
            this.provider = provider;
        }
        
        TestDeviceDataProvider provider;

        public FirmwareUpdateStatus GetUpdateState()
        {
           return new FirmwareUpdateStatus() { percent = currentPercent, state = currentStatus };
        }

        public void StopUpdate(DeviceDataProvider.DeviceID deviceId)
        {
            // Needs a prior StartUpdate, which is where cts is set.
            cts.Cancel();
        }
    }
}
