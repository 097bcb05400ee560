/*
 * Device command kinds for softphone events; the trailing numbers match the implicit enum values,
 * since Deactivated takes 0.
 */
namespace SetupTool.Softphones
{
    public enum SoftphoneEventType
    {
        Deactivated,
        RingOn,//1
        RingOff,//2
        HookOn,//3
        HookOff,//4
        MuteOn,//5
        MuteOff,//6
        Hold,//7
        Unhold,//8
        Reject,//9
        Ignore//10
    }
}
