using BrinoLin.Core.Services.Ant;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Selections;
using System;

namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// Eingabe und Ergebnis der Geräte-Finder-Ansicht (DeviceFinderView).
    /// Der Aufrufer übergibt die Vorauswahl und liest nach Close() den gewählten
    /// Weg und das gewählte Gerät; ist Cancelled gesetzt, wurde der Dialog abgebrochen.
    /// </summary>
    public class DeviceFinderRequest
    {
        public DeviceRole Role { get; init; }

        /// <summary>
        /// Die Auswahl, mit der die View abrufbar gemacht wird ("lege das an, mit diesem
        /// Protokoll"). Der Finder startet bereits mit diesem Protokoll gescannt;
        /// ein manueller Wechsel auf ein anderes Protokoll bleibt möglich und übersteuert.
        /// </summary>
        public DeviceConnectionType PresetProtocol { get; init; }

        /// <summary>
        /// BLE-Scanner, der zentral gehalten wird. Null heißt:
        /// die System-Instanz auflösen. Siehe IBleFtmsScanner.
        /// </summary>
        public IBleFtmsScanner Scanner { get; init; }

        /// <summary>
        /// Prüft, ob das Gerät bereits in der Anlage-Tabelle steht.
        /// "Schon angelegt" ist ein Erkennungs-, kein Trennungsmerkmal.
        /// </summary>
        public Func<object, bool> IsAlreadyAdded { get; init; }

        /// <summary>
        /// Cancelled is also set when the view disappears without a choice, not only through the
        /// abort command.
        /// </summary>
        public bool Cancelled { get; set; }
        public DeviceFinderProtocol ChosenProtocol { get; set; }

        /// <summary>Gesetzt, wenn ChosenProtocol == Ant und der Ergometer-Scan lief.</summary>
        public AntFecDeviceInfo SelectedAntFecDevice { get; set; }

        /// <summary>Gesetzt, wenn ChosenProtocol == Ant und der HRM-Scan lief.</summary>
        public AntHrmDeviceInfo SelectedAntHrmDevice { get; set; }

        /// <summary>Gesetzt, wenn ChosenProtocol == Ble und der FTMS-Scan lief.</summary>
        public BleDeviceInfo SelectedBleDevice { get; set; }
    }
}
