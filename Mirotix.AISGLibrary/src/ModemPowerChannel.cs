namespace Mirotix.AISG.Library
{
    /// <summary>
    /// Defines the available modem power states.
    /// </summary>
    public enum ModemPowerChannel
    {
        /// <summary>
        /// No power to modem.
        /// </summary>
        Off = 0,

        /// <summary>
        /// Power to RS-485 interface on Modem. The modem is not active in RF (transmit and/or Receive).
        /// </summary>
        RS485 = 1,

        /// <summary>
        /// Power to RS-485 interface and RF interface(s) (transmit and/or receive).
        /// </summary>
        RF = 2
    }
}
