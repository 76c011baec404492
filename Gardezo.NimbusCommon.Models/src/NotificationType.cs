/*
 * Enumerates notification kinds; the numbering jumps after ServiceComplete, so CalibrationWarning
 * is 6, PasswordChangedNotice 7 and WeeklySchedule 8.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Gardezo.NimbusCommon.Models
{
	public enum NotificationType
	{
		None,
		CalibrationDue,
		ServicePlanned,
		ServiceComplete,
		CalibrationWarning = 6,
		PasswordChangedNotice,
		WeeklySchedule,
	}
}
