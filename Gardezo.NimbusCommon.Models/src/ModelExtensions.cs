/*
 * Derived values for addresses, users, devices and notifications. Most device methods first call
 * GetModelSeries, which takes the part of Model before the first dash, and then switch on that
 * series string to decide calibration rules, registration, description and photo. The notification
 * methods switch on Type to pick the banner colour, message and action button. Unknown series and
 * types fall through to default values instead of throwing.
 */
using System;
using System.Linq;

namespace Gardezo.NimbusCommon.Models
{
    public static class ModelExtensions
    {
        /// <summary>
        /// Banner colours as hex strings: due notifications use the bad colour and warnings use the
        /// warning colour.
        /// </summary>
        private const string WARNING_BACKGROUND_COLOR = "#FF9F00";
        private const string BAD_BACKGROUND_COLOR = "#D0021B";
        private const string GOOD_BACKGROUND_COLOR = "#68B90F";

        /// <summary>
        /// Street, City, CountryCode and ZipCode must all be non-blank, so one whitespace-only part
        /// rejects the address; State is not checked.
        /// </summary>
        public static bool IsValidForServiceRequestAutoFill(this Address address)
        {
            return
                !string.IsNullOrWhiteSpace(address.Street) &&
                !string.IsNullOrWhiteSpace(address.City) &&
                !string.IsNullOrWhiteSpace(address.CountryCode) &&
                !string.IsNullOrWhiteSpace(address.ZipCode);
        }

        /// <summary>
        /// Falls back to Email when Name is null or blank, and then no removed marker is added; a
        /// removed user who has a name gets ' [Removed]' appended.
        /// </summary>
        public static string GetDisplayName(this User user)
        {
            if (string.IsNullOrWhiteSpace(user.Name))
            {
                return user.Email;
            }

            return user.Name + (user.Removed ? " [Removed]" : "");
        }

        /// <summary>
        /// SpecifyKind only relabels the Kind and does not convert the clock value, so a local
        /// 10:00 stays 10:00 but is marked UTC.
        /// </summary>
        public static DateTime AsUtc(this DateTime dt)
        {
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }

        /// <summary>
        /// False for the iVA, iWA and ACE series; every other series, including RTF and models that
        /// map to '---', counts as valid.
        /// </summary>
        public static bool IsValidModelForCalibrationDueDate(this Device device)
        {
            var series = device.GetModelSeries();

            switch (series)
            {
                case "iVA":
                case "iWA":
                case "ACE":
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// No due date for iVA, iWA, RTF and ACE, or when CalibrationDate is null; otherwise it is
        /// 12 months after CalibrationDate, keeping its time of day and Kind.
        /// </summary>
        public static DateTime? GetCalibrationDueDate(this Device device)
        {
            var series = device.GetModelSeries();

            switch (series)
            {
                case "iVA":
                case "iWA":
                case "RTF":
                case "ACE":
                    return null;

                default:
                    if (device.CalibrationDate is null)
                    {
                        return null;
                    }
                    else
                    {
                        return device.CalibrationDate.Value.AddYears(1);
                    }
            }
        }

        /// <summary>
        /// Same exclusions as GetCalibrationDueDate; the warning falls 9 months after
        /// CalibrationDate, which puts it 3 months before the due date.
        /// </summary>
        public static DateTime? GetCalibrationWarningDate(this Device device)
        {
            var series = device.GetModelSeries();

            switch (series)
            {
                case "iVA":
                case "iWA":
                case "RTF":
                case "ACE":
                    return null;

                default:
                    if (device.CalibrationDate is null)
                    {
                        return null;
                    }
                    else
                    {
                        return device.CalibrationDate.Value.AddMonths(9);
                    }
            }
        }

        /// <summary>
        /// Excludes the same four series as the due and warning dates, but a true result still
        /// pairs with null dates when CalibrationDate is unset.
        /// </summary>
        public static bool RequiresCalibrationDueWarning(this Device device)
        {
            var series = device.GetModelSeries();

            switch (series)
            {
                case "iVA":
                case "iWA":
                case "RTF":
                case "ACE":
                    return false;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Only the listed series can be registered; models that map to '---' or to an unlisted
        /// prefix cannot be.
        /// </summary>
        public static bool CanBeRegistered(this Device device)
        {
            var series = device.GetModelSeries();

            switch (series)
            {
                case "iVA":
                case "iWA":
                case "iPA":
                case "iTA":
                case "RTF":
                case "iXA":
                case "iBA":
                case "iQA":
                case "ACE":
                case "iPAL":
                case "SI":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// iVA and iWA share one description, as do iBA and SI; anything else, including '---',
        /// reads Unknown.
        /// </summary>
        public static string GetModelDescription(this Device device)
        {
            var series = device.GetModelSeries();

            switch (series)
            {
                case "iVA":
                    return "Cable & Antenna Analyzer";

                case "iWA":
                    return "Cable & Antenna Analyzer";

                case "iPA":
                    return "Portable PIM Analyzer";

                case "iPAL":
                    return "Portable PIM Analyzer (Lite)";

                case "iTA":
                    return "Portable Twinband PIM Analyzer";

                case "iXA":
                    return "Dual Port Portable PIM Analyzer";

                case "iBA":
                    return "Benchtop PIM Analyzer";

                case "SI":
                    return "Benchtop PIM Analyzer";

                case "iQA":
                    return "PIM Analyzer";

                case "RTF":
                    return "PIM & Return Loss Fault Ranging Device";

                case "ACE":
                    return "Analyzer Calibration Extender (ACE)";

                default:
                    return "Unknown";
            }
        }

        public static string GetModelPhoto(this Device device)
        {
            var series = device.GetModelSeries();

            switch (series)
            {
                case "iVA":
                    return "/device-image-iVA.png";

                case "iWA":
                    return "/device-image-iWA.png";

                // iPAL reuses the iPA image.
                case "iPA":
                case "iPAL":
                    return "/device-image-iPA.png";

                case "iTA":
                    return "/device-image-iTA.png";

                case "iXA":
                    return "/device-image-iXA.png";

                // iBA images depend on the last character of the full Model: A to D each pick
                // their own image, and any other ending breaks out of the switch to the fallback
                // image below.
                case "iBA":
                    var suffix = device.Model.Last();

                    switch (suffix)
                    {
                        case 'A':
                            return "/device-image-iBA-A.png";

                        case 'B':
                            return "/device-image-iBA-B.png";

                        case 'C':
                            return "/device-image-iBA-C.png";

                        case 'D':
                            return "/device-image-iBA-D.png";
                    }
                    break;

                case "iQA":
                    return "/device-image-iQA.png";

                case "SI":
                    return "/device-image-SI-modules.png";

                case "RTF":
                    return "/device-image-RTF.png";
            }

            // Reached for ACE, for unrecognised series and for iBA models ending outside A to D.
            return "/device-image-not-available.png";
        }

        /// <summary>
        /// Splitting on '-' keeps the text before the first dash, so 'iBA-X' gives 'iBA', and a
        /// model with no dash is returned whole. An empty Model splits into one empty string, which
        /// becomes '---'; a null Model throws NullReferenceException.
        /// </summary>
        public static string GetModelSeries(this Device device)
        {
            var series = device.Model.Split('-').FirstOrDefault();

            if (string.IsNullOrWhiteSpace(series))
            {
                return "---";
            }

            return series;
        }

        /// <summary>
        /// Unlisted notification types get a transparent background, so no banner colour shows.
        /// </summary>
        public static string GetAlertBannerBackgroundColor(this Notification notification)
        {
            switch (notification.Type)
            {
                case NotificationType.CalibrationDue:
                    return BAD_BACKGROUND_COLOR;

                case NotificationType.CalibrationWarning:
                    return WARNING_BACKGROUND_COLOR;

                default:
                    return "transparent";
            }
        }

        /// <summary>
        /// Returns null for any type other than the two calibration ones.
        /// </summary>
        public static string? GetAlertBannerMessage(this Notification notification)
        {
            switch (notification.Type)
            {
                case NotificationType.CalibrationDue:
                    return "Devices on Gardezo Unify require calibration.";

                case NotificationType.CalibrationWarning:
                    return "Devices on Gardezo Unify will soon require calibration.";

                default:
                    return null;
            }
        }

        /// <summary>
        /// Calibration notifications point to device management; every other type gets the general
        /// app label.
        /// </summary>
        public static string? GetActionButtonLabel(this Notification notification)
        {
            switch (notification.Type)
            {
                case NotificationType.CalibrationDue:
                case NotificationType.CalibrationWarning:
                    return "Manage devices";

                default:
                    return "Open Gardezo Unify";
            }
        }

        /// <summary>
        /// The path is appended to hostUrl as it is, so hostUrl is expected without a trailing
        /// slash.
        /// </summary>
        public static string GetActionButtonLink(this Notification notification, string hostUrl)
        {
            switch (notification.Type)
            {
                case NotificationType.CalibrationDue:
                case NotificationType.CalibrationWarning:
                    return $"{hostUrl}/app/devices";

                default:
                    return $"{hostUrl}/app";
            }
        }
    }
}
