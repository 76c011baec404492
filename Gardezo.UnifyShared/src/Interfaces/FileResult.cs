using System.IO;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// This represents the criteria for obtaining a File
    /// </summary>
    public abstract class FileResult
    {
        #region Properties

        /// <summary>
        /// This is the file system file name and extension without any path information
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// This is the directory
        /// </summary>
        public string Directory { get; set; }
        #endregion

        #region Methods

        /// <summary>
        /// This is the method for opening the file
        /// </summary>
        /// <returns></returns>
        public abstract Stream Open();
        #endregion
    }
}
