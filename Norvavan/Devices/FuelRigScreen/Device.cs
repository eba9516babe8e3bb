/*
 * Represents a fuel rig screen device with no window of its own: it is locked below firmware
 * version 32, and OpenDevice returns false when locked and true otherwise without opening
 * anything.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using mshtml;

namespace Norvavan.Devices.FuelRigScreen
{
    internal class Device : DeviceBase
    {
        #region Constructors

        public Device(MainWindow.Device device, MainWindow main, string serialNo, string ipAddress, int version, string companyName) :
                      base(DeviceType.FuelRigScreen, device, main, serialNo, ipAddress, version, companyName)
        {
            Locked = version < 32;
        }

        #endregion

        #region Device Methods

        internal override bool OpenDevice(MainWindow mainWindow, MainWindow.Device device)
        {
            if (Locked)
                return false;
            return true;
        }

        #endregion
    }
}
