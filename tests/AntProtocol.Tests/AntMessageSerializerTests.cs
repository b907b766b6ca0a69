/*
 * Every protocol message type makes a round trip through its one-line serialized form and must
 * come back as the same type with equal values. Lines that are not a message at all must give
 * null.
 */
using BrinoLin.AntProtocol;

namespace AntProtocol.Tests;

public class AntMessageSerializerTests
{
    /// <summary>
    /// There is one message of each kind. The FecTelemetryMessage includes a null field, so
    /// nullable values also make the round trip.
    /// </summary>
    public static TheoryData<AntMessage> Messages() =>
    [
        new HelloMessage(1, "1.2.3.4", "88fbd52"),
        new StatusMessage("FecControlRole", "running"),
        new ErrorMessage("ANT-Stick", "kein Stick", true),
        new PowerDataMessage(250, 90),
        new TargetPowerMessage(180),
        new FecTelemetryMessage(200, null, 31.5, 130, 3, 75, 612),
        new HrTelemetryMessage(121, 0),
        new HrmDeviceFoundMessage(54321, 1),
        new HrmScanFinishedMessage(2),
        new FecDeviceFoundMessage(12345, 5),
        new FecScanFinishedMessage(1),
    ];

    [Theory]
    [MemberData(nameof(Messages))]
    public void Message_comes_back_as_same_type_and_values(AntMessage message)
    {
        var line = AntMessageSerializer.Serialize(message);

        // Pipe readers split messages with ReadLine, so a serialized message must fit on one line.
        Assert.DoesNotContain('\n', line);
        var back = AntMessageSerializer.Deserialize(line);
        Assert.IsType(message.GetType(), back);
        // This relies on the messages comparing by value, not by reference.
        Assert.Equal(message, back);
    }

    /// <summary>
    /// The bad lines cover null, empty text, non-JSON, an unknown "type", a missing "type" and
    /// truncated JSON. Each must give null rather than throw.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("{\"type\":\"NoSuchMessage\",\"Watts\":1}")]
    [InlineData("{\"Watts\":1}")]
    [InlineData("{\"type\":\"TargetPowerMessage\",\"Watts\":")]
    public void Line_that_is_no_message_gives_null(string? line) =>
        Assert.Null(AntMessageSerializer.Deserialize(line));
}
