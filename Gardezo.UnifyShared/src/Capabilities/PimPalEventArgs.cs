using System;
using Gardezo.Platform.Pim;

namespace Gardezo.UnifyShared.Capabilities
{
    /// <summary>
    /// These event arguments identify a PimPal device by its serial number and model.
    /// </summary>
    public class PimPalEventArgs : EventArgs
    {
        public PimPalEventArgs(string serialNumber, string model)
        {
            SerialNumber = serialNumber;
            Model = model;
        }

        /// <summary>Serial number of the PimPal device</summary>
        public string SerialNumber { get; set; }

        /// <summary>Product model of the PimPal device</summary>
        public string Model { get; set; }
    }
}
