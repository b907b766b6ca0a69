/*
 * Wraps a Device entity for the device management list and derives name, connection type text and
 * protocol flags from it. These values are computed on each read, so the owner calls
 * RefreshDisplay after changing the entity to notify bindings. IsPresent and IsActive are stored
 * state set from outside and notify only on a real change.
 */
using BrinoLin.Model;
using BrinoLin.Selections;
using System.ComponentModel;

namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// Ansichtszeile in der Geräteverwaltung: kapselt das Geräte-Entity und trägt
    /// den Anwesenheitszustand. Anwesenheit wird nur für BLE-HRS angezeigt.
    /// IsActive markiert die aktive Verbindung.
    /// </summary>
    public class DeviceRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every call passes nameof explicitly, so the caller-name default is not relied on.
        /// </summary>
        private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public Device Device { get; }
        public DeviceRow(Device device) => Device = device;

        public string Name => Device.Name;

        /// <summary>Anzeigetext der Verbindungsart.</summary>
        public string ConnectionTypeDisplay
            => ((SelectionEntry)Device.ConnectionType)?.DisplayText;

        /// <summary>
        /// AntFec and AntHrm both count as ANT+.
        /// </summary>
        public bool IsAntPlusProtocol
            => Device.ConnectionType == DeviceConnectionType.AntFec ||
               Device.ConnectionType == DeviceConnectionType.AntHrm;

        /// <summary>
        /// Ble and BleHrs both count as BLE, while presence is shown for BleHrs only.
        /// </summary>
        public bool IsBleProtocol
            => Device.ConnectionType == DeviceConnectionType.Ble ||
               Device.ConnectionType == DeviceConnectionType.BleHrs;

        public bool IsSerialProtocol
            => Device.ConnectionType == DeviceConnectionType.Seriell;

        /// <summary>
        /// IsPresent and IsActive are not raised here because they are stored values that notify on
        /// their own.
        /// </summary>
        public void RefreshDisplay()
        {
            RaisePropertyChanged(nameof(Name));
            RaisePropertyChanged(nameof(ConnectionTypeDisplay));
            RaisePropertyChanged(nameof(IsAntPlusProtocol));
            RaisePropertyChanged(nameof(IsBleProtocol));
            RaisePropertyChanged(nameof(IsSerialProtocol));
            RaisePropertyChanged(nameof(ShowPresence));
        }

        public bool ShowPresence => Device.ConnectionType == DeviceConnectionType.BleHrs;

        private bool isPresent;
        public bool IsPresent
        {
            get => isPresent;
            // The equality check keeps bindings from being notified when the value does not
            // change.
            set { if (isPresent == value) return; isPresent = value; RaisePropertyChanged(nameof(IsPresent)); }
        }

        private bool isActive;
        public bool IsActive
        {
            get => isActive;
            set { if (isActive == value) return; isActive = value; RaisePropertyChanged(nameof(IsActive)); }
        }
    }
}
