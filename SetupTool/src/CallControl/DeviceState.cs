/*
 * Concrete subclass of CallStateBase with no members of its own; it gives the device state the
 * same flags and Priority as a call state.
 */
namespace SetupTool.CallControl
{
    public class DeviceState : CallStateBase
    {
        public DeviceState() : base() { }
    }
}
