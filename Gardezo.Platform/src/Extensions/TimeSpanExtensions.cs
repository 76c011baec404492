/*
 * Turns a TimeSpan into a rough phrase such as "3 Hours" by testing its absolute length against
 * rising thresholds. t translates the unit word and by default returns it unchanged.
 */
using System;

namespace Gardezo.Platform.Extensions;

public static class TimeSpanExtensions
{
	public static string GetColloquialPhrase(this TimeSpan ts, Func<string, string>? t = null)
	{
		double secs = Math.Abs(ts.TotalSeconds);
		t ??= (s => s);

		if (secs < 60) return string.Format("{0} {1}", ts.Seconds, ts.Seconds == 1 ? t("Second") : t("Seconds"));
		if (secs < 120) return string.Format("1 {0}", t("Minute"));
		if (secs < 45.0 * 60.0) return string.Format("{0} {1}", ts.Minutes, t("Minutes"));
		// Anything from 45 to 90 minutes reads "1 Hour"; for example, 50 minutes.
		if (secs < 90.0 * 60.0) return string.Format("1 {0}", t("Hour"));
		if (secs < 24 * 60 * 60.0) return string.Format("{0} {1}", ts.Hours, t("Hours"));
		if (secs < 48 * 60 * 60.0) return string.Format("1 {0}", t("Day"));
		if (secs < 30.0 * 24 * 60 * 60.0) return string.Format("{0} {1}", ts.Days, t("Days"));
		// From 30 to 360 days, months are whole 30-day blocks, so 100 days gives "3 Months".
		// Beyond that, the count is 365-day years with at least one, so 362 days gives "1 Year".
		if (secs < 30.0 * 24 * 60 * 60.0 * 12)
		{
			int months = Convert.ToInt32(Math.Floor(ts.Days / 30.0));
			if (months <= 1) return string.Format("1 {0}", t("Month"));
			else return string.Format("{0} {1}", months, t("Months"));
		}
		else
		{
			int years = Convert.ToInt32(Math.Floor(ts.Days / 365.0));
			if (years <= 1) return string.Format("1 {0}", t("Year"));
			else return string.Format("{0} {1}", years, t("Years"));
		}
	}
}
