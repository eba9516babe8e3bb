namespace Norvavan.Devices.FuelBowser
{
    /// <summary>
    /// The race events that the fuel bowser page offers. An entry's Id is its index in Event.
    /// Entry 0 is the custom event, which the device names with CONFIG.CustomEventName.
    /// </summary>
    internal static class EventsDatabase
    {
        /// <summary>
        /// The Id must equal the entry's position, and position 0 must stay the custom event.
        /// </summary>
        internal static readonly (int Id, string Name)[] Event = { (0, "Custom") };
    }
}
