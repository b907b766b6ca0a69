using BrinoLin.Core.Services.Ant;
using BrinoLin.Core.Services.Ble;
using BrinoLin.Model;
using BrinoLin.Selections;
using MvvmCross.Commands;
using System.Runtime.CompilerServices;

namespace BrinoLin.Core.ViewModels
{
    /// <summary>
    /// Ein Gerät in der Auswahlliste. AddedText trägt den Hinweis "Schon angelegt".
    /// IsSelectable: bereits angelegte Geräte werden nicht erneut gewählt.
    /// </summary>
    public class DeviceFinderItem
    {
        /// <summary>
        /// A null addedText means the device is selectable; any text, even an empty one, blocks
        /// selection.
        /// </summary>
        public DeviceFinderItem(object device, string addedText)
        {
            Device = device;
            AddedText = addedText;
            Text = device switch
            {
                AntFecDeviceInfo fec => fec.FinderText,
                AntHrmDeviceInfo hrm => hrm.FinderText,
                BleDeviceInfo ble => ble.FinderText,
                _ => device?.ToString()
            };
        }

        public object Device { get; }
        public string Text { get; }
        public string AddedText { get; }
        public bool IsSelectable => AddedText == null;
    }
}
