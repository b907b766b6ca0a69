/*
 * Fitness machine service and characteristic UUIDs, each built from its 16-bit assigned number.
 */
namespace BrinoLin.Core.Services.Ble;

public static class BleFtmsUuids
{
    /// <summary>
    /// Puts the number into the first field of the Bluetooth base UUID, so 0x1826 yields
    /// 00001826-0000-1000-8000-00805F9B34FB.
    /// </summary>
    private static Guid MakeUuid(ushort assignedNumber) => new(assignedNumber, 0, 0x1000, 0x80, 0, 0, 0x80, 0x5F, 0x9B, 0x34, 0xFB);

    public static readonly Guid FitnessMachineService = MakeUuid(0x1826);
    public static readonly Guid FitnessMachineFeature = MakeUuid(0x2ACC);
    public static readonly Guid IndoorBikeData = MakeUuid(0x2AD2);
    public static readonly Guid SupportedPowerRange = MakeUuid(0x2AD8);
    public static readonly Guid FitnessMachineControlPoint = MakeUuid(0x2AD9);
}
