namespace Gardezo.IpaCommon
{
	/// <summary>
	/// Constants shared by both the server and the client
	/// </summary>
	public class Constants
	{
        //
        // IPA Hub support
        //

        // Hub(s)
        public const string IPA_HUB = "ipa";
        /// <summary>
        /// Hub name used for diagnostic traffic, separate from the main hub.
        /// </summary>
        public const string IPA_DIAGNOSTIC_HUB = "ipaDiagnostic";

		// Message used to shutdown the IPA using IPA Hub
		public const string SHUTDOWN_MSG = "Shutdown";

	}
}
