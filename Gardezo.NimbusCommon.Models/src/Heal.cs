/*
 * Record of a change to a device's calibration date and due date, with the old and new values, a
 * status string for each, and the user and creation time. Equality uses only the serial number,
 * the four dates and the two statuses, and ignores Id, Created and the user.
 */
using System;

namespace Gardezo.NimbusCommon.Models
{
    public class Heal
    {
        public int Id { get; set; }
        public string SerialNumber { get; set; } = null!;
        public DateTime? OldCalibrationDate { get; set; }
        public DateTime? OldCalibrationDue { get; set; }
        public DateTime? NewCalibrationDate { get; set; }
        public DateTime? NewCalibrationDue { get; set; }
        public DateTime Created { get; set; }
        public string DateHealStatus { get; set; } = null!;
        public string DueHealStatus { get; set; } = null!;

        public int UserId { get; set; }
        public User User { get; set; } = null!;

        public override bool Equals(object? obj)
        {
            if (obj is not null && obj is Heal)
            {
                var other = (Heal)obj;

                var res = SerialNumber == other.SerialNumber &&
                    OldCalibrationDate == other.OldCalibrationDate &&
                    OldCalibrationDue == other.OldCalibrationDue &&
                    NewCalibrationDate == other.NewCalibrationDate &&
                    NewCalibrationDue == other.NewCalibrationDue &&
                    DateHealStatus == other.DateHealStatus &&
                    DueHealStatus == other.DueHealStatus;

                return res;
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            // Because + binds tighter than ??, the serial number's hash is added only to
            // OldCalibrationDate's hash. If that date is null, the sum is null and the result
            // becomes the hash of the first non-null of the other three dates alone. If all four
            // dates are null, the result is the sum of the two status hashes. SerialNumber must be
            // non-null or this throws.
            int? hashCodeComputed = SerialNumber.GetHashCode() + OldCalibrationDate?.GetHashCode()
                ?? OldCalibrationDue?.GetHashCode()
                ?? NewCalibrationDate?.GetHashCode()
                ?? NewCalibrationDue?.GetHashCode();

            return hashCodeComputed ?? DateHealStatus.GetHashCode() + DueHealStatus.GetHashCode();
        }
    }
}
