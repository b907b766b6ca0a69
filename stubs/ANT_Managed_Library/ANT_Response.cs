// Stand-in for the ANT USB stick's driver library (a device, not served here): one message from
// the simulated stick, its channel number first, then the message's data as the ANT protocol
// lays it out (for broadcasts with extended messages: flag 0x80 and the sender's channel ID).
using static ANT_Managed_Library.ANT_ReferenceLibrary;

namespace ANT_Managed_Library;

public class ANT_Response
{
    private const byte ExtendedFlag = 0x80;
    private readonly byte[] messageContents;

    public readonly byte responseID;

    internal ANT_Response(ANTMessageID responseID, byte[] messageContents)
    {
        this.responseID = (byte)responseID;
        this.messageContents = messageContents;
    }

    // Channel event: channel, message id 1 (RF event), event code.
    public ANTEventID getChannelEventCode() => (ANTEventID)messageContents[2];

    public byte[] getDataPayload() => messageContents[1..9];

    public ANT_ChannelID getDeviceIDfromExt()
    {
        if (messageContents.Length < 14 || (messageContents[9] & ExtendedFlag) == 0)
            throw new ANT_Exception("Message carries no extended channel ID");
        return new ANT_ChannelID(
            (ushort)(messageContents[10] | messageContents[11] << 8), messageContents[12], messageContents[13]);
    }
}

public readonly record struct ANT_ChannelID(ushort deviceNumber, byte deviceTypeID, byte transmissionTypeID);

public class ANT_Exception(string message) : Exception(message);
