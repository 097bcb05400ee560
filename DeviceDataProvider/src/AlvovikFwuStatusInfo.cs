/*
 * Holds the latest firmware-update status, progress and percentage for two devices, FP and PP,
 * each null until reported; ToString formats all eight fields for trace logging.
 */
using HeadsetApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace DeviceDataProvider
{
public class AlvovikFwuStatusInfo
{
    /// <summary>
    /// HsCallBackHandler sets this to the device, 0 for FP or 1 for PP, whose status was stored
    /// last.
    /// </summary>
    public ushort? deviceNrStatus;
    public ushort? deviceNrProgress;
    public FwuDeviceStatusType? statusFP;
    public FwuDeviceStatusType? statusPP;
    public FwuDeviceProgressType? progressFP;
    public FwuDeviceProgressType? progressPP;
    public byte? percentageFP;
    public byte? percentagePP;
    public override string ToString()
    {
        return $"deviceNrStatus={deviceNrStatus}, deviceNrProgress={deviceNrProgress}, statusFP={statusFP}, statusPP={statusPP}, progressFP={progressFP}, progressPP={progressPP}, percentageFP={percentageFP}, percentagePP={percentagePP}";
    }
};
}
