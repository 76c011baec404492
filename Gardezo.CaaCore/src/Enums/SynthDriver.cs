/*
 * Lists the synthesizer chip types, one member per driver.
 */
namespace Gardezo.CaaCore.Enums
{
    /// <summary>
    /// Synthesizer chip.
    /// </summary>
    public enum SynthDriver
    {
        Adf4350,
        Adf4351,
        Adf4356,
        Adf5356,
        Driver_SI5345
    }
}
