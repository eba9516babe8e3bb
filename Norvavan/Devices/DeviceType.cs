/*
 * Defines a six-field date-time record and the numbered device kinds.
 */
namespace Norvavan.Devices { internal struct DATETIME { internal int Day, Month, Year, Hour, Minute, Second; }
    /// <summary>
    /// Unknown is zero, so an unset DeviceType field defaults to it.
    /// </summary>
    public enum DeviceType { Unknown = 0, FuelBowser = 1, FuelRigServer = 2, FuelRigScreen = 3, Lollipop = 4, LedDisplay = 5, SimpleTimer = 6, BootLoader = 98, Norvavan = 99 } }
