/*
 * Lists the call states a Galdevia Equinox softphone can report. Each member carries an EnumMember
 * value holding its lowercase text form, so a serializer that reads EnumMember maps between that
 * text and the member.
 */
namespace SetupTool.Softphones.Galdevia
{
    /// <summary>
    /// Without explicit numbers, members take integers in declaration order (Alerting = 0,
    /// Transferred = 1, and so on), so inserting or reordering members changes any stored integer
    /// values.
    /// </summary>
    public enum GaldeviaEquinoxCallState
    {
        [System.Runtime.Serialization.EnumMember(Value = "alerting")]
        Alerting,
        [System.Runtime.Serialization.EnumMember(Value = "transferred")]
        Transferred,
        [System.Runtime.Serialization.EnumMember(Value = "ended")]
        Ended,
        [System.Runtime.Serialization.EnumMember(Value = "ending")]
        Ending,
        [System.Runtime.Serialization.EnumMember(Value = "established")]
        Established,
        /// <summary>
        /// This text contains a space and a hyphen, so it differs from the member name, and
        /// name-based parsing such as Enum.Parse would not match it.
        /// </summary>
        [System.Runtime.Serialization.EnumMember(Value = "far-end renegotiating")]
        FarEndRenegotiating,
        [System.Runtime.Serialization.EnumMember(Value = "held")]
        Held,
        [System.Runtime.Serialization.EnumMember(Value = "holding")]
        Holding,
        [System.Runtime.Serialization.EnumMember(Value = "idle")]
        Idle,
        [System.Runtime.Serialization.EnumMember(Value = "ignored")]
        Ignored,
        [System.Runtime.Serialization.EnumMember(Value = "initiating")]
        Initiating,
        [System.Runtime.Serialization.EnumMember(Value = "remote alerting")]
        RemoteAlerting,
        [System.Runtime.Serialization.EnumMember(Value = "renegotiating")]
        Renegotiating,
        [System.Runtime.Serialization.EnumMember(Value = "transferring")]
        Transferring,
        [System.Runtime.Serialization.EnumMember(Value = "unholding")]
        Unholding,
        [System.Runtime.Serialization.EnumMember(Value = "video updating")]
        VideoUpdating
    }
}
