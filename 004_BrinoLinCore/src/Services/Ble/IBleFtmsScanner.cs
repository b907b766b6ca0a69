using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoLin.Core.Services.Ble
{
    /// <summary>
    /// Sucht BLE-Ergometer (FTMS oder Tacx FEC) und verbindet sich mit ihnen.
    /// </summary>
    public interface IBleFtmsScanner
    {
        /// <summary>Prüft, ob die Funkeinheit aktiv ist und FTMS-Geräte lesen kann.</summary>
        Task<bool> CheckAdapterSupportAsync();

        /// <summary>
        /// Sucht, bis ein FTMS- oder Tacx FEC-Ergometer entdeckt wurde.
        /// </summary>
        Task<BleDeviceInfo> ScanForFirstAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Sucht nach jedem FTMS- oder Tacx FEC-Ergometer und meldet
        /// jeden Treffer, bis die Suche abgebrochen wird.
        /// </summary>
        Task ScanForAllAsync(Action<BleDeviceInfo> onDeviceFound, CancellationToken cancellationToken);

        /// <summary>
        /// Beobachtet Werbungen von Ergometern und meldet die Adresse jeder erkannten
        /// Werbung.
        /// </summary>
        Task ObserveAdvertisementsAsync(Action<ulong> onAdvertisement, CancellationToken cancellationToken);

        /// <summary>
        /// Verbindet mit dem Ergometer an der <paramref name="address"/> und liefert
        /// seine Geräteinformationen.
        /// </summary>
        Task<BleDeviceInfo> ConnectAsync(ulong address, CancellationToken cancellationToken);

        /// <summary>
        /// Versucht, einen lesbaren Gerätenamen an der Adresse zu finden.
        /// </summary>
        Task<string?> ResolveNameAsync(ulong address);
    }
}
