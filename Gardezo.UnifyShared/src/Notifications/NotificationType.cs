namespace Gardezo.UnifyShared.Notifications;

/// <summary>
/// The kinds of notification the app shows; each has its own icon in the notifications list.
/// </summary>
public enum NotificationType
{
	Message,
	Alarm,
	Error,
	CalibrationError,
	BatteryWarning,
	BatteryCritical,
	ConfigurationWarning,
	ConfigurationError,
	ConfigurationFeatureLockError
}
