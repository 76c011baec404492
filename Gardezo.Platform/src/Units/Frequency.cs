/*
 * Converts frequency values between units by routing every conversion through kHz, and formats a
 * value in the largest unit from Hz up to GHz that keeps it at least 1. Convert and FormatPretty
 * both call TokHz; FormatPretty then hands the kHz value to UnitExtensions.ConvertAndFormat with
 * the chosen target unit.
 */
using System.Globalization;

namespace Gardezo.Platform.Units
{
	public static class Frequency
	{
#pragma warning disable IDE0055 // Fix formatting
		/// <summary>
		/// Lists four units, while the conversion switches also accept THz and mHz.
		/// </summary>
		public static readonly Unit[] Units = [ Unit.Hz, Unit.kHz, Unit.MHz, Unit.GHz ];
#pragma warning restore

		/// <summary>
		/// When both units match, the value is returned untouched, so even a unit the switches
		/// reject passes through without throwing.
		/// </summary>
		public static double Convert(Unit toUnit, double value, Unit fromUnit)
		{
			// All conversions go through kHz: 2.4 GHz becomes 2,400,000 kHz, then 2400 MHz.
			return toUnit == fromUnit ? value : FromkHz(toUnit, TokHz(value, fromUnit));
		}

		private static double TokHz(double value, Unit fromUnit)
		{
			return fromUnit switch
			{
				Unit.Hz => value / 1000.0,
				Unit.kHz => value,
				Unit.MHz => value * 1000.0,
				Unit.GHz => value * 1e6,
				Unit.THz => value * 1e9,
				Unit.mHz => value / 1e6,
				_ => throw new ArgumentException("Unknown frequency unit: " + fromUnit.ToString()),
			};
		}

		private static double FromkHz(Unit toUnit, double value)
		{
			return toUnit switch
			{
				Unit.Hz => value * 1000.0,
				Unit.kHz => value,
				Unit.MHz => value / 1000.0,
				Unit.GHz => value / 1e6,
				Unit.THz => value / 1e9,
				Unit.mHz => value * 1e6,
				_ => throw new ArgumentException("Unknown frequency unit: " + toUnit.ToString()),
			};
		}

		/// <summary>
		/// Picks the largest unit keeping the value at least 1: 2,400,000 kHz prints in GHz, 0.5
		/// kHz in Hz.
		/// </summary>
		public static string FormatPretty(double value, Unit fromUnit, int decimalPlaces = 1, Func<string, string> translate = null, CultureInfo cultureInfo = null, string whitespace = " ")
		{
			var valuekHz = TokHz(value, fromUnit);
			// Thresholds are in kHz: 1e6 kHz is 1 GHz and 1000 kHz is 1 MHz. Zero, negative values
			// and NaN fail every test and print in Hz.
			if (valuekHz >= 1e6)
			{
				return UnitExtensions.ConvertAndFormat(Unit.GHz, valuekHz, Unit.kHz, decimalPlaces, translate, cultureInfo, whitespace);
			}
			else if (valuekHz >= 1000)
			{
				return UnitExtensions.ConvertAndFormat(Unit.MHz, valuekHz, Unit.kHz, decimalPlaces, translate, cultureInfo, whitespace);
			}
			else if (valuekHz >= 1)
			{
				return UnitExtensions.ConvertAndFormat(Unit.kHz, valuekHz, Unit.kHz, decimalPlaces, translate, cultureInfo, whitespace);
			}
			else
			{
				return UnitExtensions.ConvertAndFormat(Unit.Hz, valuekHz, Unit.kHz, decimalPlaces, translate, cultureInfo, whitespace);
			}
		}
	}
}
