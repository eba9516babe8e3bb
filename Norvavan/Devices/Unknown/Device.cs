namespace Norvavan.Devices.Unknown
{
    /// <summary>
    /// A device whose type has no class of its own: it is listed, but has no configuration page.
    /// </summary>
    internal class Device : DeviceBase
    {
        /// <summary>
        /// Used when no class matches the reported type. It always passes DeviceType.Unknown, so
        /// the row stays hidden unless ShowAll is set.
        /// </summary>
        public Device(MainWindow.Device device, MainWindow main, string serialNo, string ipAddress, int version, string companyName) :
                      base(DeviceType.Unknown, device, main, serialNo, ipAddress, version, companyName)
        {
        }
    }
}
