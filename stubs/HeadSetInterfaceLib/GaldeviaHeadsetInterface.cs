// Stand-in for the one-X Agent's COM type library (HeadSetInterfaceLib): the interface that
// GaldeviaOneXAgent calls, with the events whose delegates are in HeadSetInterfaceLib.cs. There is
// no COM here, so nothing implements it; it is compiled into SetupTool beside those delegates.
namespace HeadSetInterfaceLib
{
    public interface GaldeviaHeadsetInterface
    {
        void Register();
        void Unregister();
        void AnswerCall(short nConnectionId);
        void HangupCall(short nConnectionId);
        void MuteCall(short nMute, short nConnectionId);
        void UnmuteCall(short nMute, short nConnectionId);
        void HoldCall(short nConnectionId);
        void UnholdCall(short nConnectionId);
        void IgnoreCall(short nConnectionId, short nReason);

        event _IGaldeviaHeadsetInterfaceEvents_MuteStateEventEventHandler MuteStateEvent;
        event _IGaldeviaHeadsetInterfaceEvents_UnheldEventEventHandler UnheldEvent;
        event _IGaldeviaHeadsetInterfaceEvents_EstablishedEventEventHandler EstablishedEvent;
        event _IGaldeviaHeadsetInterfaceEvents_HeldEventEventHandler HeldEvent;
        event _IGaldeviaHeadsetInterfaceEvents_IncomingSessionEventEventHandler IncomingSessionEvent;
        event _IGaldeviaHeadsetInterfaceEvents_SessionCreatedEventEventHandler SessionCreatedEvent;
        event _IGaldeviaHeadsetInterfaceEvents_SessionEndedEventEventHandler SessionEndedEvent;
    }
}
