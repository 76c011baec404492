namespace Gardezo.FtdiSharp
{
    public static class FTDIDevices
    {
        /// <summary>
        /// Kind of instrument behind a USB device, as FTDIDeviceInfo classifies it: by product id
        /// under vendor 0x2159, or BPIM_E_TR by an "SI-" product description.
        /// </summary>
        public enum DEVICE_TYPE
        {
            UNKNOWN = 0,
            RTF,
            BPIM_F_TR,
            BPIM_E_TR,
            IVA,
            IBA,
            AISG_MODEM,
            IWA,
            MCP,
            IqaTransceiver,
            IqaFrontEnd
        };
    }
}
