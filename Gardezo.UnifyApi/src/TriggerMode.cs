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
        SelectedContinuous,

        /// <summary>
        /// Run a test only when it is started; a new test keeps its own trigger.
        /// </summary>
        Manual
    }
}
