/*
 * Constants identifying the program's FTDI-based products by USB vendor and product ID.
 */
namespace Gardezo.FTDISharp
{
    public static class FTDIDevices
    {
        public const int GARDEZO_FTDI_VID = 0x2161;

        public enum GARDEZO_FTDI_PID
        {
            RTF         = 2,
            PDU         = 3,
            BPIM_TR     = 4,
            IVA         = 5,
            IBA         = 6,
            AISG_MODEM  = 7
        };

        public enum GARDEZO_FTDI_DEVICE_ID
        {
            /// <summary>
            /// Puts the vendor ID in the upper 16 bits and the PID in the lower bits: RTF is 0x2161
            /// &lt;&lt; 16 | 2 = 0x21610002, since the shift binds tighter than |.
            /// </summary>
            RTF = GARDEZO_FTDI_VID << 16 | (int)GARDEZO_FTDI_PID.RTF,                
            PDU = GARDEZO_FTDI_VID << 16 | (int)GARDEZO_FTDI_PID.PDU,       
            BPIM_TR = GARDEZO_FTDI_VID << 16 | (int)GARDEZO_FTDI_PID.BPIM_TR,
            IVA = GARDEZO_FTDI_VID << 16 | (int)GARDEZO_FTDI_PID.IVA,
            IBA = GARDEZO_FTDI_VID << 16 | (int)GARDEZO_FTDI_PID.IBA,
            AISG_MODEM = GARDEZO_FTDI_VID << 16 | (int)GARDEZO_FTDI_PID.AISG_MODEM
        };

        public enum DEVICE_TYPE
        {
            /// <summary>
            /// Numbered from 0, independently of the PID values.
            /// </summary>
            UNKNOWN = 0,
            RTF,
            BPIM_TR,
            IVA,
            IBA,
            AISG_MODEM
        };
    }
}
