using Gardezo.Platform;
using Gardezo.Platform.Units;
using System;
using System.Linq;
using Range = Gardezo.Platform.Range;

namespace Gardezo.UnifyShared
{
    /// <summary>
    /// Helper class for returning the appropriate value/unit which corresponds
    /// to the user's unit selection for its type (power, range, frequency).
    /// </summary>
    [PreserveAttribute(AllMembers = true)]
    public static class PreferredUnit
    {

        /// <summary>
        /// Get the user's preferred unit for the provided <paramref name="unit"/> .
        /// </summary>
        /// <param name="unit">Unit to find a user's preferred unit for</param>
        /// <returns>User's preferred unit corresponding to the type of the provided <paramref name="unit"/></returns>
        public static Unit Get(Unit unit)
        {
            // Checks run in this order and the first family that contains the unit wins, so a unit
            // listed in more than one family maps to the earlier family's preference. Power.Units
            // is tested before Power.PimUnits for the same reason.
            if (Frequency.Units.Contains(unit))
            {
                return AppResources.ConfigurationManager.AppState.FrequencyUnit;
            }

            if (Distance.Units.Contains(unit))
            {
                return AppResources.ConfigurationManager.AppState.DistanceUnit;
            }

            if (Time.Units.Contains(unit))
            {
                return AppResources.ConfigurationManager.AppState.TimeUnit;
            }

            if (Power.Units.Contains(unit))
            {
                return AppResources.ConfigurationManager.AppState.LinearPowerUnit;
            }

            if (Power.PimUnits.Contains(unit))
            {
                return AppResources.ConfigurationManager.AppState.PIMUnit;
            }

            // A unit outside every known family comes back unchanged, so conversion of it is a
            // no-op.
            return unit;
        }
        
        //
        // Summary:
        //     Convert the provided value to the user's preferred unit for the provided units
        //     type.
        //
        // Parameters:
        //   value:
        //     Value being converted, specified in the provided <paramref name="valueUnit"/>.
        //
        //   valueUnit:
        //     Unit of the provided <paramref name="value"/>.
        //
        // Returns:
        //     Converted value to the users preferred unit.
        public static double Convert(double value, Unit valueUnit)
        {
            Unit desiredUnit = Get(valueUnit);
            // The target unit is chosen from the family of valueUnit, so the result is in the
            // user's unit for that same quantity.
            return UnitExtensions.Convert(desiredUnit, value, valueUnit);
        }

        /// <summary>
        /// Convert the provided <paramref name="range"/> to the user's preferred unit for the
        /// provided units type.
        /// </summary>
        /// <param name="range"><see cref="Gardezo.Platform.Range"/> being converted. Start, End, and Step are specified in the provided <paramref name="rangeUnit"/>.</param>
        /// <param name="rangeUnit">Unit which the <paramref name="range"/> values are in.</param>
        /// <returns>The provided <paramref name="range"/>, in the user's preferred unit</returns>
        public static Range Convert(Range range, Unit rangeUnit)
        {
            // Step goes through the same conversion as Start and End, so it stays consistent with
            // them after the unit changes.
            return new Range(
                PreferredUnit.Convert(range.Start, rangeUnit),
                PreferredUnit.Convert(range.End, rangeUnit),
                PreferredUnit.Convert(range.Step, rangeUnit)
            );
        }

        /// <summary>
        /// Check if the provided <paramref name="unit"/> is equal to the user's preferred unit for
        /// its type.
        /// </summary>
        /// <param name="unit">Unit to check</param>
        /// <returns>A boolean indicating if the Unit provided, equals the user's preferred unit.</returns>
        public static bool IsPreferred(Unit unit)
        {
            // True also for units outside every known family, since Get returns those unchanged.
            return PreferredUnit.Get(unit) == unit;
        }
    }

}
