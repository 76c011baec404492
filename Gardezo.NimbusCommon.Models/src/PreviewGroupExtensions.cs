/*
 * Turns an organization's comma-separated PreviewGroups string into a set of groups and back, and
 * maps each group to a display title and to features. A group unlocks either user-level features
 * or device-level features: every group except None yields exactly one feature from exactly one of
 * the two maps. The two Get…PreviewFeatures methods chain parsing and mapping, so they see
 * whatever string the organization holds when they are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardezo.NimbusCommon.Models
{
	public static class PreviewGroupExtensions
	{
		/// <summary>
		/// A failed parse leaves the out value at its default, so unknown names come back as None,
		/// e.g. "Bogus" → None, while " Free " parses to Free after trimming.
		/// </summary>
		private static PreviewGroup ParsePreviewGroupString(string? enumName)
		{
			_ = Enum.TryParse(enumName?.Trim() ?? string.Empty, out PreviewGroup r);
			return r;
		}
		/// <summary>
		/// Null or blank storage gives an empty set; otherwise every comma-separated entry is
		/// parsed, and the set removes duplicates.
		/// </summary>
		public static ISet<PreviewGroup> GetPreviewGroups(this Organization organization)
		{
			if (string.IsNullOrWhiteSpace(organization.PreviewGroups))
			{
				return new HashSet<PreviewGroup>();
			}
			else
			{
				// Bad entries turn into None instead of failing, e.g. "Free,Theremin,Bogus" →
				// {Free, Theremin, None}.
				return new HashSet<PreviewGroup>(organization.PreviewGroups.Split(',')
					.Select(es => ParsePreviewGroupString(es)));
			}
		}

		/// <summary>
		/// A null or empty set clears the column to null, which GetPreviewGroups reads back as an
		/// empty set.
		/// </summary>
		public static void SetPreviewGroups(this Organization organization, ISet<PreviewGroup>? previewGroups)
		{
			if ((previewGroups?.Count ?? 0) <= 0)
			{
				organization.PreviewGroups = null;
			}
			else
			{
				// Enum values join by name, e.g. {Free, PimFinder} → "Free,PimFinder", which
				// round-trips through GetPreviewGroups; the order follows the set's enumeration.
				organization.PreviewGroups = string.Join(',', previewGroups);
			}
		}

		/// <summary>
		/// None and any undefined value fall to "[Unknown]".
		/// </summary>
		public static string GetTitle(this PreviewGroup previewGroup)
		{
			return previewGroup switch
			{
				PreviewGroup.ChannelPower => "Channel Power",
				PreviewGroup.Transmission => "Transmission",
				PreviewGroup.Free => "Free",
				PreviewGroup.Cheap => "Cheap",
				PreviewGroup.PimFinder => "PIM Finder",
				PreviewGroup.Theremin => "Theremin",
				PreviewGroup.Experimental => "Experimental",
				PreviewGroup.MultiIbaTesting => "Multi iBA Production Testing",
				PreviewGroup.DocumentsPortal => "Documents Portal",
				_ => "[Unknown]",
			};
		}

		/// <summary>
		/// Only groups that unlock user-level features return a non-empty array; all others, None
		/// included, return an empty array.
		/// </summary>
		public static Feature[] GetUserFeatures(this PreviewGroup previewGroup)
		{
			return previewGroup switch
			{
				PreviewGroup.Free => [ Feature.Free ],
				PreviewGroup.Cheap => [ Feature.Cheap ],
				PreviewGroup.Theremin => [ Feature.Theremin ],
				PreviewGroup.Experimental => [ Feature.Experimental ],
				PreviewGroup.DocumentsPortal => [ Feature.DocumentsPortal ],
				_ => [],
			};
		}

		/// <summary>
		/// Only groups that unlock device-level features return a non-empty array; all others, None
		/// included, return an empty array.
		/// </summary>
		public static Feature[] GetDeviceFeatures(this PreviewGroup previewGroup)
		{
			return previewGroup switch
			{
				PreviewGroup.ChannelPower => [ Feature.ChannelPower ],
				PreviewGroup.Transmission => [ Feature.Transmission ],
				PreviewGroup.PimFinder => [ Feature.PimFinder ],
				PreviewGroup.MultiIbaTesting => [ Feature.MultiIbaTesting ],
				_ => [],
			};
		}

		/// <summary>
		/// ToList runs the parse and mapping at once instead of deferring them until the result is
		/// enumerated.
		/// </summary>
		public static IEnumerable<Feature> GetUserPreviewFeatures(this Organization organization)
		{
			return organization.GetPreviewGroups().SelectMany(pg => pg.GetUserFeatures()).ToList();
		}

		public static IEnumerable<Feature> GetDevicePreviewFeatures(this Organization organization)
		{
			return organization.GetPreviewGroups().SelectMany(pg => pg.GetDeviceFeatures()).ToList();
		}
	}
}
