/*
 * Plain holder for a stored calibration's date, size in bytes and file format identifier, with no
 * checks on any value.
 */
using System;

namespace Gardezo.CaaCore.Calibration
{
    public class CalibrationInfo
    {
        public CalibrationInfo()
        {
        }

        public DateTime CalibrationStoredDate { get; set; }
        public UInt32 Size_bytes { get; set; }
        public UInt32 FileFormatId { get; set; }

    }
}
