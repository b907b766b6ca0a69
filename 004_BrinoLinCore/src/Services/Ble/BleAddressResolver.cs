/*
 * Turns a 48-bit Bluetooth address into an opened BluetoothLEDevice, or null. OpenDeviceAsync
 * first asks Windows directly. Only when that returns null does it start an active advertisement
 * watcher, wait up to AdvertisementWaitTimeout for a packet from that address, and retry with the
 * address type seen there. Each wait creates its own watcher and stops it, so no scanner state is
 * shared between calls.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;

namespace BrinoLin.Core.Services.Ble;

/// <summary>
/// Löst eine aus dem Erkennungs-Scan bekannte Bluetooth-Adresse in ein Gerätehandle auf:
/// zuerst direkt über Windows, sonst nach kurzem Advertisement-Empfang mit dem dort
/// sichtbaren Adresstyp.
/// </summary>
internal static class BleAddressResolver
{
    private static readonly TimeSpan AdvertisementWaitTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Random-Statisch-Adressen tragen die oberen zwei Bits gesetzt.
    /// </summary>
    public static bool IsStaticRandom(ulong address) => (address >> 46) == 0b11UL;

    public static async Task<BluetoothLEDevice?> OpenDeviceAsync(ulong address, ILogger logger, string label, CancellationToken cancellationToken)
    {
        // Erst Windows fragen, ohne Scanner
        var stopwatch = Stopwatch.StartNew();
        // When the top two bits are 11, the address is static random. For example, 0xC00000000000
        // >> 46 is 3. Any other address stays Unspecified, and Windows picks the type.
        var addressType = IsStaticRandom(address)
            ? BluetoothAddressType.Random
            : BluetoothAddressType.Unspecified;
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(address, addressType);
        if (device != null)
        {
            logger.LogInformation("{Label} {Address:X12}: Gerät sofort von Windows geliefert, Typ {Type} ({Elapsed} ms).",
                label, address, addressType, stopwatch.ElapsedMilliseconds);
            return device;
        }

        // Cancellation is first honoured here, because the first lookup is not given the token.
        cancellationToken.ThrowIfCancellationRequested();
        logger.LogInformation("{Label} {Address:X12}: Windows kennt das Gerät noch nicht, warte auf Advertisement ({Elapsed} ms).",
            label, address, stopwatch.ElapsedMilliseconds);
        var seenType = await WaitForAdvertisementAsync(address, AdvertisementWaitTimeout, cancellationToken);
        logger.LogInformation("{Label} {Address:X12}: Advertisement {Result} ({Elapsed} ms).",
            label, address, seenType is { } t ? $"gesehen, Typ {t}" : "nicht gesehen", stopwatch.ElapsedMilliseconds);
        // If no advertisement arrived, the guessed type is reused, so the result may still be
        // null.
        return await BluetoothLEDevice.FromBluetoothAddressAsync(address, seenType ?? addressType);
    }

    private static async Task<BluetoothAddressType?> WaitForAdvertisementAsync(ulong address, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously so the awaiting code does not resume on the watcher's
        // event thread. TrySetResult ignores later advertisements from the same address.
        var seen = new TaskCompletionSource<BluetoothAddressType>(TaskCreationOptions.RunContinuationsAsynchronously);
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, args) =>
        {
            if (args.BluetoothAddress == address)
                seen.TrySetResult(args.BluetoothAddressType);
        };
        watcher.Start();
        try
        {
            var completed = await Task.WhenAny(seen.Task, Task.Delay(timeout, cancellationToken));
            // A cancelled token also ends the delay early. This line turns that into an
            // OperationCanceledException instead of a null result, and the finally block still
            // stops the watcher.
            cancellationToken.ThrowIfCancellationRequested();
            return completed == seen.Task ? seen.Task.Result : null;
        }
        finally
        {
            watcher.Stop();
        }
    }
}
