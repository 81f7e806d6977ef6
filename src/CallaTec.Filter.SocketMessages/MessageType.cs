/*
 * Lists the message kinds, numbered from 0 by position (Identity = 0 up to TLDMessage = 18), so
 * inserting or reordering members renumbers the later ones.
 */
namespace CallaTec.Filter.SocketMessages
{
    public enum MessageType
    {
        Identity,
        QueryBlackList,
        BlockedWords,
        ClientResponse,
        InformationRequest,
        ClientLimitExceeded,
        BlockedContent,
        Ping,
        Pong,
        ChangedSites,
        OverrideID,
        BandwithValue,
        NetworkLimitState,
        UsbDeviceInserted,
        UsbDeviceRemoved,
        RemovableArrived,
        IpLog,
        ProcessList,
        TLDMessage
    }
}
