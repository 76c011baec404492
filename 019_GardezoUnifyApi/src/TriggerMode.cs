namespace Gardezo.UnifyApi
{
    public enum TriggerMode
    {
        /// <summary>
        /// Run all tests once.
        /// </summary>
        AllSingle,

        /// <summary>
        /// Run all tests continuously.
        /// </summary>
        AllContinuous,

        /// <summary>
        /// Run selected tests once.
        /// </summary>
        SelectedSingle,

        /// <summary>
        /// Run selected tests continuously.
        /// </summary>
        SelectedContinuous
    }
}
