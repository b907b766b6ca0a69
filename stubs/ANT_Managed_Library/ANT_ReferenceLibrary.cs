// Stand-in for the ANT USB stick's driver library (a device, not served here): the constants that
// the roles import with `using static`, with the values of the ANT message protocol.
namespace ANT_Managed_Library;

public static class ANT_ReferenceLibrary
{
    public enum ChannelType : byte
    {
        BASE_Slave_Receive_0x00 = 0x00,
        BASE_Master_Transmit_0x10 = 0x10,
    }

    public enum ChannelTypeExtended : byte
    {
        ADV_AlwaysSearch_0x01 = 0x01,
    }

    public enum ANTMessageID : byte
    {
        RESPONSE_EVENT_0x40 = 0x40,
        BROADCAST_DATA_0x4E = 0x4E,
    }

    public enum ANTEventID : byte
    {
        EVENT_RX_SEARCH_TIMEOUT_0x01 = 0x01,
        EVENT_RX_FAIL_0x02 = 0x02,
    }
}
