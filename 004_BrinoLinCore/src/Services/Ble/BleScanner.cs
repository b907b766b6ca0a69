/*
 * Finds and connects to BLE trainers by wrapping the WinRT advertisement watcher and GATT service
 * queries, matching devices against the service UUIDs passed to the constructor. Each scan method
 * builds its own watcher and filters advertisements in the Received handler. It then awaits a
 * TaskCompletionSource that a match or cancellation completes, and stops the watcher in a finally
 * block. ConnectAsync keeps reopening the device until one configured service answers, then
 * reports the profile of that service. Apart from the logger and the UUID array, no state is
 * shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;

namespace BrinoLin.Core.Services.Ble;

// Scanner für BLE-Trainer über das WinRT-BLE-Watcher/GATT-API; gefiltert wird nach den
// im Konstruktor übergebenen Dienst-UUIDs.
public abstract class BleScanner : IBleFtmsScanner
{
    private readonly ILogger _logger;
    private readonly Guid[] _serviceUuids;

    protected BleScanner(ILogger logger, params Guid[] serviceUuids)
    {
        _logger = logger;
        _serviceUuids = serviceUuids;
    }

    /// <summary>
    /// True when any configured UUID appears in the advertised list; an empty configuration never
    /// matches.
    /// </summary>
    private bool Matches(IList<Guid> advertised) => _serviceUuids.Any(advertised.Contains);

    /// <summary>
    /// Used by ConnectAsync, where the profile comes from the service that actually answered; any
    /// other UUID gives Unknown.
    /// </summary>
    private static BleProfile ProfileOf(Guid serviceUuid) =>
        serviceUuid == BleFtmsUuids.FitnessMachineService ? BleProfile.Ftms
        : serviceUuid == TacxFecUuids.Service ? BleProfile.TacxFec
        : BleProfile.Unknown;

    /// <summary>
    /// For advertisements FTMS is tested first, so a device listing both services is reported as
    /// Ftms.
    /// </summary>
    private static BleProfile ProfileOf(IList<Guid> advertised) =>
        advertised.Contains(BleFtmsUuids.FitnessMachineService) ? BleProfile.Ftms
        : advertised.Contains(TacxFecUuids.Service) ? BleProfile.TacxFec
        : BleProfile.Unknown;

    /// <summary>Prüft, ob der System-Bluetooth-Adapter unterstützt und eingeschaltet ist.</summary>
    public async Task<bool> CheckAdapterSupportAsync()
    {
        var adapter = await BluetoothAdapter.GetDefaultAsync();
        if (adapter == null)
        {
            _logger.LogWarning("Kein Bluetooth-Adapter gefunden.");
            return false;
        }

        // Both checks are required because the scanner starts connections itself, which needs the
        // central role over LE.
        if (!adapter.IsLowEnergySupported || !adapter.IsCentralRoleSupported)
        {
            _logger.LogWarning("Bluetooth-Adapter unterstützt keine BLE-Central-Rolle.");
            return false;
        }

        var radio = await adapter.GetRadioAsync();
        if (radio.State != RadioState.On)
        {
            _logger.LogWarning("Bluetooth ist ausgeschaltet oder deaktiviert (Zustand: {State}).", radio.State);
            return false;
        }

        return true;
    }

    /// <summary>Scannt genau einmal nach dem ersten Gerät, das einen der konfigurierten Dienste hat.</summary>
    public async Task<BleDeviceInfo> ScanForFirstAsync(CancellationToken cancellationToken)
    {
        var found = new TaskCompletionSource<BleDeviceInfo>();
        // Cancellation puts the awaited task into the canceled state, so the caller gets an
        // exception rather than a result.
        using var _ = cancellationToken.Register(() => found.TrySetCanceled(cancellationToken));

        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, args) =>
        {
            if (!Matches(args.Advertisement.ServiceUuids)) return;
            // TrySetResult ignores every later match that arrives before Stop runs, so only the
            // first device is returned.
            found.TrySetResult(ToDeviceInfo(args));
        };
        watcher.Start();

        try
        {
            return await found.Task;
        }
        finally
        {
            watcher.Stop();
        }
    }

    /// <summary>Scannt kontinuierlich und meldet jedes neue Gerät (nach Adresse dedupliziert).</summary>
    public async Task ScanForAllAsync(Action<BleDeviceInfo> onDeviceFound, CancellationToken cancellationToken)
    {
        // Holds the last known name per address, where null means the device was reported but had
        // no name.
        var seen = new Dictionary<ulong, string?>();
        var cancelled = new TaskCompletionSource();
        // Here cancellation completes the task normally, so ScanForAllAsync simply returns instead
        // of throwing.
        using var _ = cancellationToken.Register(() => cancelled.TrySetResult());

        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
        watcher.Received += (_, args) =>
        {
            if (!Matches(args.Advertisement.ServiceUuids)) return;

            var info = ToDeviceInfo(args);
            // Example: address A first arrives without a name and is reported and stored as null.
            // A later advertisement named "X" passes both checks and is reported again. After that
            // A is skipped, so each address is reported at most twice.
            if (seen.TryGetValue(info.Address, out var knownName) && knownName is not null) return;
            if (info.Name is null && seen.ContainsKey(info.Address)) return;

            seen[info.Address] = info.Name;
            onDeviceFound(info);
        };
        watcher.Start();

        try
        {
            await cancelled.Task;
        }
        finally
        {
            watcher.Stop();
        }
    }

    /// <summary>
    /// Beobachtet Werbesendungen passiv und meldet die Adresse jeder empfangenen Sendung,
    /// einschließlich wiederholter, ohne nach Diensten zu filtern.
    /// </summary>
    public async Task ObserveAdvertisementsAsync(Action<ulong> onAdvertisement, CancellationToken cancellationToken)
    {
        var cancelled = new TaskCompletionSource();
        using var _ = cancellationToken.Register(() => cancelled.TrySetResult());

        // Passive mode only listens without sending scan requests, and no service filter applies,
        // so repeats reach the callback too.
        var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Passive };
        watcher.Received += (_, args) => onAdvertisement(args.BluetoothAddress);
        watcher.Start();

        try
        {
            await cancelled.Task;
        }
        finally
        {
            watcher.Stop();
        }
    }

    /// <summary>
    /// Verbindet zu einem Gerät und meldet es erst als verbunden, nachdem ein Servicezugriff gelungen ist.
    /// Fehlgeschlagene Versuche werden bis zum Abbruch im Sekundentakt wiederholt.
    /// </summary>
    public async Task<BleDeviceInfo> ConnectAsync(ulong address, CancellationToken cancellationToken)
    {
        while (true)
        {
            // Besides success, the loop exits only through cancellation, thrown here or by
            // Task.Delay below.
            cancellationToken.ThrowIfCancellationRequested();
            BluetoothLEDevice? device = null;
            try
            {
                device = await BleAddressResolver.OpenDeviceAsync(address, _logger, "BLE-Scanner", cancellationToken);
                if (device is not null)
                {
                    // Services are tried in constructor order, and the first that returns at least
                    // one service decides the profile.
                    foreach (var serviceUuid in _serviceUuids)
                    {
                        // Uncached makes the query go to the device, so success means the device
                        // actually responded.
                        var result = await device.GetGattServicesForUuidAsync(serviceUuid, BluetoothCacheMode.Uncached);
                        if (result.Status == GattCommunicationStatus.Success && result.Services.Count > 0)
                            return new BleDeviceInfo(address, device.Name, ProfileOf(serviceUuid));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Verbindungsversuch zu {Address:X} fehlgeschlagen.", address);
            }
            finally
            {
                // The device is disposed even on success, since the returned info keeps only
                // address, name and profile. The forced collection and finalizer wait then block
                // the calling thread after every attempt.
                device?.Dispose();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            // Waits one second between attempts, and throws OperationCanceledException once the
            // token is cancelled.
            await Task.Delay(1000, cancellationToken);
        }
    }

    /// <summary>
    /// Empty local names become null, which ScanForAllAsync treats as "not yet named".
    /// </summary>
    private static BleDeviceInfo ToDeviceInfo(BluetoothLEAdvertisementReceivedEventArgs args) =>
        new(
            args.BluetoothAddress,
            string.IsNullOrEmpty(args.Advertisement.LocalName) ? null : args.Advertisement.LocalName,
            ProfileOf(args.Advertisement.ServiceUuids));

    /// <summary>
    /// Löst den Anzeigenamen einer Adresse über das geöffnete BLE-Gerät auf; bei einem Fehler null.
    /// </summary>
    public async Task<string?> ResolveNameAsync(ulong address)
    {
        BluetoothLEDevice? device = null;
        try
        {
            // Unlike ConnectAsync, this opens the device directly; a null device yields a null
            // name.
            device = await BluetoothLEDevice.FromBluetoothAddressAsync(address);
            return device?.Name;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Namensauflösung für {Address:X} fehlgeschlagen.", address);
            return null;
        }
        finally
        {
            device?.Dispose();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
