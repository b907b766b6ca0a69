using BrinoLin.Ec2;
using BrinoLin.Model;
using BrinoLin.Model.Services;
using BrinoLin.Selections;
using Microsoft.Extensions.Logging;
using MvvmCross.IoC;

namespace BrinoLin.Core.Services;

/// <summary>
/// Baut den Treiber des aktiven Trainingsgeräts: seriell (Kettler), BLE FTMS oder ANT+ FE-C über
/// den übergebenen Starter. Ohne aktives Gerät gelten die Ergometer-Einstellungen aus Prefs.
/// </summary>
public class ErgometerFactory(EcContext context, Prefs prefs, IMvxIoCProvider ioc) : IErgometerFactory
{
    public (IErgometer Ergometer, Device Device) Create(AntInterfaceLauncher launcher)
    {
        Device device = context.Device.FirstOrDefault(x => x.Id == prefs.ActiveErgometerDeviceId
                                                           && x.Rolle == DeviceRole.Ergometer)
                        ?? DeviceFromPrefs();

        IErgometer ergometer;
        if (device.ConnectionType == DeviceConnectionType.AntFec)
            ergometer = new AntFecErgometer(launcher, ioc.Resolve<ILogger<AntFecErgometer>>());
        else if (device.ConnectionType == DeviceConnectionType.Ble)
            ergometer = ioc.Resolve<BleFtmsErgometer>();
        else
        {
            var kettler = ioc.Resolve<KettlerErgometer>();
            kettler.PowerMax = device.PowerMax;
            ergometer = kettler;
        }
        return (ergometer, device);
    }

    private Device DeviceFromPrefs()
    {
        var connectionType = prefs.ErgometerConnectionType;
        return new Device
        {
            Name = connectionType.DisplayText,
            Rolle = DeviceRole.Ergometer,
            ConnectionType = connectionType == ErgometerConnectionType.AntFec ? DeviceConnectionType.AntFec
                : connectionType == ErgometerConnectionType.Ble ? DeviceConnectionType.Ble
                : DeviceConnectionType.Seriell,
            SerialPort = prefs.SerialPort,
            AntFecUseSpecificDevice = prefs.AntFecUseSpecificDevice,
            AntFecDeviceNumber = prefs.AntFecDeviceNumber,
            BleUseSpecificDevice = prefs.BleUseSpecificDevice,
            BleDeviceAddress = prefs.BleDeviceAddress,
            BleDeviceName = prefs.BleDeviceName,
            PowerMax = prefs.LegacyPowerMax,
        };
    }
}
