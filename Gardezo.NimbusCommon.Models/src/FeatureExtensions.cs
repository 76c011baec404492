/*
 * Lookup tables for Feature values: whether each feature can be bought, its title, description and
 * price, its deprecation and license flags, and whether a device, an organization or a preview
 * group makes it available. Each method is a switch over the feature. Most return false or null
 * for unlisted values, but GetTitle, GetDescription and GetUnitPrice throw
 * ArgumentOutOfRangeException. Every feature that passes CheckPurchasable has a case in all three,
 * so filtering with it first avoids those throws.
 */
using System;

namespace Gardezo.NimbusCommon.Models
{
    public static class FeatureExtensions
    {
        /// <summary>
        /// True for ChannelPower, Transmission, PimFinder and MultiIbaTesting; Theremin,
        /// Experimental and any other value are not purchasable.
        /// </summary>
        public static bool CheckPurchasable(this Feature feature)
        {
            switch (feature)
            {
                case Feature.ChannelPower:
                    return true;

                case Feature.Transmission:
                    return true;

                case Feature.PimFinder:
                    return true;

                case Feature.MultiIbaTesting:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Theremin has a title here but no description or price, so it throws in GetDescription
        /// and GetUnitPrice; Experimental throws here as well.
        /// </summary>
        public static string GetTitle(this Feature feature)
        {
            switch (feature)
            {
                case Feature.ChannelPower:
                    return "Channel Power";

                case Feature.Transmission:
                    return "Transmission";

                case Feature.PimFinder:
                    return "PIM Finder";

                case Feature.Theremin:
                    return "Theremin";

                case Feature.MultiIbaTesting:
                    return "Multi iBA";

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public static string GetDescription(this Feature feature)
        {
            switch (feature)
            {
                case Feature.ChannelPower:
                    return "Measure total power output over frequency bands.";

                case Feature.Transmission:
                    return "Measure insertion loss between two connected devices.";

                case Feature.PimFinder:
                    return "Find external PIM sources.";

                case Feature.MultiIbaTesting:
                    return "Run Production Tests in PIM Server using multiple iBA devices simultaneously.";

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Fixed integer price for each feature, with no currency or scale applied here; for
        /// example PimFinder returns 1000, half the 2000 of ChannelPower or Transmission.
        /// </summary>
        public static int GetUnitPrice(this Feature feature)
        {
            switch (feature)
            {
                case Feature.ChannelPower:
                    return 2000;

                case Feature.Transmission:
                    return 2000;

                case Feature.PimFinder:
                    return 1000;

                case Feature.MultiIbaTesting:
                    return 50000;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns true for exactly the same four features that CheckPurchasable accepts, and false
        /// for everything else.
        /// </summary>
        public static bool CheckDeprecation(this Feature feature)
        {
            switch (feature)
            {
                case Feature.ChannelPower:
                    return true;

                case Feature.Transmission:
                    return true;

                case Feature.PimFinder:
                    return true;

                case Feature.MultiIbaTesting:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Only MultiIbaTesting needs a license; every other feature returns false.
        /// </summary>
        public static bool RequiresLicense(this Feature feature)
        {
            switch (feature)
            {
                case Feature.MultiIbaTesting:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares the device series from GetModelSeries, the part of Model before the first dash,
        /// with the series each feature supports. ChannelPower, Transmission and PimFinder need
        /// iVA, MultiIbaTesting needs iBA, and everything else is unavailable. For example, a model
        /// beginning with 'iBA-' allows only MultiIbaTesting.
        /// </summary>
        public static bool CheckDeviceAvailability(this Feature feature, Device device)
        {
            var series = device.GetModelSeries();

            switch (feature)
            {
                case Feature.ChannelPower when series == "iVA":
                    return true;

                case Feature.Transmission when series == "iVA":
                    return true;

                case Feature.PimFinder when series == "iVA":
                    return true;

                case Feature.MultiIbaTesting when series == "iBA":
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Decides by the feature alone: the same four features return true for any organization
        /// passed in, and the rest return false.
        /// </summary>
        public static bool CheckOrganizationAvailability(this Feature feature, Organization org)
        {
            switch (feature)
            {
                case Feature.ChannelPower:
                    return true;

                case Feature.Transmission:
                    return true;

                case Feature.PimFinder:
                    return true;

                case Feature.MultiIbaTesting:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// A feature is included when the collection from organization.GetPreviewGroups() contains
        /// the PreviewGroup of the same name. This is the only availability check here that can
        /// include Theremin and Experimental, and an organization with no matching group includes
        /// nothing.
        /// </summary>
        public static bool GetIsIncluded(this Feature feature, Device device, Organization organization)
        {
            var groups = organization.GetPreviewGroups();

            switch (feature)
            {
                case Feature.ChannelPower when groups.Contains(PreviewGroup.ChannelPower):
                    return true;

                case Feature.Transmission when groups.Contains(PreviewGroup.Transmission):
                    return true;

                case Feature.PimFinder when groups.Contains(PreviewGroup.PimFinder):
                    return true;

                case Feature.Theremin when groups.Contains(PreviewGroup.Theremin):
                    return true;

                case Feature.Experimental when groups.Contains(PreviewGroup.Experimental):
                    return true;

                case Feature.MultiIbaTesting when groups.Contains(PreviewGroup.MultiIbaTesting):
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Gives the preview wording for the four purchasable features whatever device or
        /// organization is passed, and null for the rest.
        /// </summary>
        public static string? GetInclusionDescription(this Feature feature, Device device, Organization organization)
        {
            switch (feature)
            {
                case Feature.ChannelPower:
                case Feature.Transmission:
                case Feature.PimFinder:
                case Feature.MultiIbaTesting:
                    return "Enabled for feature preview.";

                default:
                    return null;
            }
        }

        /// <summary>
        /// The same four features are described as lasting only during preview; every other
        /// feature, including Theremin and Experimental, is described as permanent.
        /// </summary>
        public static string? GetInclusionExpirationDescription(this Feature feature, Device device, Organization organization)
        {
            switch (feature)
            {
                case Feature.ChannelPower:
                case Feature.Transmission:
                case Feature.PimFinder:
                case Feature.MultiIbaTesting:
                    return "Active during preview.";

                default:
                    return "Permanent.";
            }
        }
    }
}
