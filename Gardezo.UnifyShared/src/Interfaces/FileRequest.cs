namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// This describes the criteria for a file to the operating system
    /// </summary>
    public class FileRequest
    {
        #region Properties

        /// <summary>
        /// This represents the temporary file name that is initially selected in a "save as" style dialog
        /// </summary>
        public string TemporaryFileName { get; set; }

        /// <summary>
        /// This represents the initial directory shown in the system file dialog
        /// </summary>
        public string Directory { get; set; }

        /// <summary>
        /// This represents the default directory if "Directory" is null
        /// </summary>
        public string DefaultDirectory { get; set; }

        /// <summary>
        /// This represents the title of the dialog box
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// This represents the file extension without a period, e.g. "png"
        /// </summary>
        public string FileExtension { get; set; }

        /// <summary>
        /// This represents the description to show for the file extension in the dialog box, e.g. "Device Settings"
        /// </summary>
        public string FileExtensionDescription { get; set; }

        #endregion
    }
}
