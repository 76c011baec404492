using System;

namespace Gardezo.BpimCommon
{
    public class Module
    {
        /// <summary>
        /// Gets or sets the BPIM module product model number. For example: BPIM3-SGI-ST-X-MW
        /// </summary>
        public string Model { get; set; }
        /// <summary>
        /// Gets or sets the BPIM module firmware/software build. For example: 12.17.2.3
        /// </summary>
        public uint BuildStandard { get; set; }
        /// <summary>
        /// Kept as a string, so any leading zeros or letters survive.
        /// </summary>
        public string SerialNumber { get; set; }
        /// <summary>
        /// CalDate is nullable while CalDueDate is not, so a module with no calibration date still
        /// carries a due date.
        /// </summary>
        public DateTime? CalDate { get; set; }
        public DateTime CalDueDate { get; set; }
    }
}
