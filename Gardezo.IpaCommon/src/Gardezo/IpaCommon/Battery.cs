/*
 * Lists battery EEPROM states and battery types; the battery type values are fixed explicitly as
 * integers.
 */
using Newtonsoft.Json;

namespace Gardezo.IpaCommon
{
    public enum BatteryEepromState
    {
        Unavailable,
        Initialised,
        NotInitialised,
    }

    public enum BatteryType
    {
        Unavailable = 0,
        R920287 = 1,
        ASSY108321 = 2,
        ASSY10832Z = 3
    }
}
