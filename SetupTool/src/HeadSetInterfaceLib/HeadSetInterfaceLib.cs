/*
 * Event handler delegate types for a headset COM interface. The mute handler takes an unsigned
 * mute value, and the held, unheld, established, incoming, created and ended handlers each take a
 * short connection id. The TypeIdentifier attributes tie each delegate to the library's type by
 * GUID and name, so the runtime treats these local definitions as equivalent to the COM library's
 * own types.
 */
using System.Runtime.InteropServices;

namespace HeadSetInterfaceLib
{
    /// <summary>
    /// The [In] marking passes the mute value one way, from caller to handler.
    /// </summary>
    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_MuteStateEventEventHandler")]
    public delegate void _IGaldeviaHeadsetInterfaceEvents_MuteStateEventEventHandler([In] ushort nMute);

    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_UnheldEventEventHandler")]
    public delegate void _IGaldeviaHeadsetInterfaceEvents_UnheldEventEventHandler([In] short nConnectionId);

    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_EstablishedEventEventHandler")]
    public delegate void _IGaldeviaHeadsetInterfaceEvents_EstablishedEventEventHandler([In] short nConnectionId);

    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_HeldEventEventHandler")]
    public delegate void _IGaldeviaHeadsetInterfaceEvents_HeldEventEventHandler([In] short nConnectionId);

    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_IncomingSessionEventEventHandler")]
    public delegate void _IGaldeviaHeadsetInterfaceEvents_IncomingSessionEventEventHandler([In] short nConnectionId);

    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_SessionCreatedEventEventHandler")]
    public delegate void _IGaldeviaHeadsetInterfaceEvents_SessionCreatedEventEventHandler([In] short nConnectionId);

    [TypeIdentifier("449507cb-ee4a-4246-b8c3-b904ad62c3f6", "HeadSetInterfaceLib._IGaldeviaHeadsetInterfaceEvents_SessionEndedEventEventHandler")]
    public delegate void _IGaldeviaHeadsetInterfaceEvents_SessionEndedEventEventHandler([In] short nConnectionId);
}
