/*
 * Holds a transceiver's calibration file path and replaces the stored calibration data after
 * checking its signature, keeping a backup of the old file until the new one is written.
 */
using System;
using System.IO;
using Gardezo.IqaCore;
using Gardezo.Platform;

namespace Gardezo.BpimCore.Transceiver
{
    public class TransceiverCalibration : Calibration
    {
        public string CalFile { get; set; }

        public TransceiverCalibration(string serialNumber, string calFile, TransceiverConfiguration config)
            : base(calFile, config, serialNumber)
        {
            CalFile = calFile;
        }

        /// <summary>
        /// A signature that fails to verify, or whose check throws, is rejected only when the due
        /// date is after the cutoff; earlier due dates are accepted without a valid signature.
        /// </summary>
        public void SetCalibrationInfo(DateTime calDate, DateTime calDueDate, string signature, int? calibrationEventId)
        {
            bool isValid;
            try
            {
                isValid = SignUtilities.VerifyCalibrationSignature(SerialNumber, calDate, calDueDate, SignUtilities.ProductionCalibrationPublicKey, signature);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error checking TR calibration signature - {ex}");
                isValid = false;
            }
            if (!isValid && (calDueDate > SignUtilities.IqaCalibrationDueSignatureCutoff))
            {
                throw new ArgumentException("Transceiver Calibration signature is not valid");
            }

            // backup existing calibration file
            string backupCalFile = CalFile.Contains(".") ? CalFile.Substring(0, CalFile.LastIndexOf('.')) : CalFile;
            // The backup keeps the path without its last extension and adds a 12-hour timestamp
            // with AM/PM, so "tr.cal" becomes "tr.<timestamp>.bak".
            backupCalFile += "." + DateTime.Now.ToString("yyyy-MM-dd_hh-mm-sstt") + ".bak";
            // The file is moved rather than copied, so CalFile is absent until Write recreates it;
            // if Write throws, the backup stays on disk.
            File.Move(CalFile, backupCalFile);

            CalDate = calDate;
            DueDate = calDueDate;
            Signature = signature;
            CalibrationEventId = calibrationEventId;

            Write(CalFile, Version, calDate, calDueDate, true);

            try
            {
                File.Delete(backupCalFile);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[TransceiverCalibration] Failed to delete backup calibration file. {0}", ex.ToString());
            };
        }
    }
}
