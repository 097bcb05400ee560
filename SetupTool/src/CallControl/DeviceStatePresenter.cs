/*
 * Turns the device's aggregate flags into a status label, reading them under the device's SyncLock
 * so they match a single UpdateState result. Ringing wins over everything else. Otherwise held and
 * muted combine into four in-call labels, and no call gives an empty string.
 */
namespace SetupTool.CallControl
{
    public static class DeviceStatePresenter
    {
        public static string StateToString(DeviceMultiCallState state)
        {
            lock (state.SyncLock)
            {
                string res = string.Empty;// no call is a valid state

                if (state.Ringing)
                    res = "Ringing";
                else if (state.InCall)
                {
                    if (state.Held && state.Muted)
                        res = "On Hold (Muted)";
                    else if (state.Held)
                        res = "On Hold";
                    else if (state.Muted)
                        res = "In a Call (Muted)";
                    else
                        res = "In a Call";
                }
                return res;
            }
        }
    }
}
