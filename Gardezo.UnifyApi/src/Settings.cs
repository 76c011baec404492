using System.Collections.Generic;

namespace Gardezo.UnifyApi
{
    /// <summary>
    /// Contains settings information.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Gets or sets a value indicating whether to beep on measurement failure.
        /// </summary>
        public bool? BeepOnFailure { get; set; }

        /// <summary>
        /// Gets or sets the frequency unit setting.
        /// </summary>
        /// <remarks>
        /// Possible values are Hz, kHz, MHz, GHz.
        /// </remarks>
        public Unit? FrequencyUnit { get; set; }

        /// <summary>
        /// Gets or sets the distance unit setting.
        /// </summary>
        /// <remarks>
        /// Possible values are m, ft.
        /// </remarks>
        public Unit? DistanceUnit { get; set; }

        /// <summary>
        /// Gets or sets the time unit setting.
        /// </summary>
        /// <remarks>
        /// Possible values are ms, s, min.
        /// </remarks>
        public Unit? TimeUnit { get; set; }

        /// <summary>
        /// Gets or sets the report output settings.
        /// </summary>
        public ReportSettings ReportSettings { get; set; }
    }

    /// <summary>
    /// The settings configuration result.
    /// </summary>
    public class SettingsConfigurationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the settings configuration was successful.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Gets or sets the list of settings configuration error messages, which will be empty if
        /// the configuration was successful.
        /// </summary>
        public IList<string> ErrorMessages { get; set; }

        /// <summary>
        /// Gets or sets the settings (including any modifications).
        /// </summary>
        /// <remarks>
        /// This value will be null if the errorMessages list is non-empty.
        /// </remarks>
        public Settings Settings { get; set; }
    }
}
