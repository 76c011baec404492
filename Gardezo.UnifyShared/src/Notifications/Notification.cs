/*
 * Holds one user-facing notification: its identity, creation time, app version, type and the
 * title, summary and details texts with optional format parameters. ToString turns it into a
 * multi-line plain-text record.
 */
using System;
using System.Globalization;
using System.Text;

namespace Gardezo.UnifyShared.Notifications;

public class Notification
{
	#region Constructors

	/// <summary>
	/// Fills in a new id from ConfigurationManager.NewId, the current UTC time and
	/// AppResources.Version, then chains to the full constructor.
	/// </summary>
	public Notification(NotificationType type, string title, string summary, string details = null)
		:this(
			ConfigurationManager.NewId(),
			DateTime.UtcNow,
			AppResources.Version,
			type,
			title,
			summary,
			details)
	{ }

	public Notification(string id, DateTime created, string version,
		NotificationType type, string title, string summary, string details)
	{
		Id = id;
		Created = created;
		Version = version;
		Type = type;
		Title = title;
		Summary = summary;
		Details = details;
		// New notifications start clearable and not pending. Callers change these through the
		// setters.
		IsClearable = true;
		IsPending = false;
	}

	#endregion



	#region Public Properties

	public string Id { get; set; }

	public DateTime Created { get; set; }

	public string Version { get; set; }

	public NotificationType Type { get; set; }

	public string Title { get; set; }

	public string[] TitleParameters { get; set; }

	public string Summary { get; set; }

	public string[] SummaryParameters { get; set; }

	public string Details { get; set; }

	public string[] DetailsParameters { get; set; }

	public bool IsClearable { get; set; }

	public bool IsPending { get; set; }

	#endregion



	#region Public Methods

	public override string ToString()
	{
		var sb = new StringBuilder();
		var culture = new CultureInfo("en-US");

		sb.AppendLine($"{Type} Notification: {Id}");
		// The "u" format gives the universal sortable pattern yyyy-MM-dd HH:mm:ssZ, so the
		// timestamp text does not depend on the current culture.
		sb.AppendLine($"Created: {Created.ToString("u", CultureInfo.InvariantCulture)}");
		if (!string.IsNullOrWhiteSpace(Version))
		{
			sb.AppendLine($"Version: {Version}");
		}
		// A null or empty parameter array selects the Strings.T overload without parameters.
		// Title, summary and details are all passed the en-US culture built above.
		sb.AppendLine($"Title: {((TitleParameters == null || TitleParameters.Length == 0) ? Strings.T(culture, Title) : Strings.T(culture, Title, TitleParameters))}");
		sb.AppendLine($"Summary: {((SummaryParameters == null || SummaryParameters.Length == 0) ? Strings.T(culture, Summary) : Strings.T(culture, Summary, SummaryParameters))}");
		// Only null skips the Details line. An empty or whitespace Details is still printed,
		// unlike Version.
		if (Details != null)
		{
			sb.AppendLine($"Details: {((DetailsParameters == null || DetailsParameters.Length == 0) ? Strings.T(culture, Details) : Strings.T(culture, Details, DetailsParameters))}");
		}

		return sb.ToString();
	}

	#endregion
}
