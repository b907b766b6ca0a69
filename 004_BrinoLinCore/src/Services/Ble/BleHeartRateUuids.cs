/*
 * Heart rate service and measurement UUIDs, built the same way from 16-bit assigned numbers.
 */
namespace BrinoLin.Core.Services.Ble;

public static class BleHeartRateUuids
{
    private static Guid MakeUuid(ushort assignedNumber) => new(assignedNumber, 0, 0x1000, 0x80, 0, 0, 0x80, 0x5F, 0x9B, 0x34, 0xFB);

    public static readonly Guid Service = MakeUuid(0x180D);
    public static readonly Guid Measurement = MakeUuid(0x2A37);
}
