/*
 * Organization-level roles; GetRoles falls back to Standard when none parse.
 */
using System.ComponentModel.DataAnnotations;

namespace Gardezo.NimbusCommon.Models
{
	public enum OrganizationRole
	{
		Standard,
		Calibrator,
		Super
	}
}
