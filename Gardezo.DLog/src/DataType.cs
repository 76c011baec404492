namespace Gardezo.DLog {
    /// <summary>
    /// Defines the formats for data.
    /// </summary>
    public enum DataType {
        /// <summary>
        /// This type defines data in the form of integers.
        /// </summary>
        INTEGER,
        /// <summary>
        /// This type defines data in the form of floating point numbers.
        /// </summary>
        REAL,
        /// <summary>
        /// This type defines data in the form of strings.
        /// </summary>
        TEXT,
    }
}
