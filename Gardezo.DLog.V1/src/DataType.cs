namespace Gardezo.DLog
{
    /// <summary>
    /// These names are written verbatim into CREATE TABLE and compared in upper case with existing
    /// column types.
    /// </summary>
    public enum DataType
    {
        /// <summary>
        /// Identifies the data as an integer.
        /// </summary>
        INTEGER,

        /// <summary>
        /// Identifies the data as a floating point.
        /// </summary>
        REAL,

        /// <summary>
        /// Identifies the data as text.
        /// </summary>
        TEXT
    }
}
