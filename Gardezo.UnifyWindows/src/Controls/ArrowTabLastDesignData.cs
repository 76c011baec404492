/*
 * Fixed sample values: the text Last and the InProgress state.
 */
namespace Gardezo.UnifyWindows.Controls
{
    public class ArrowTabLastDesignData
    {
        public string Text { get; } = "Last";
        public ArrowTabState State { get; } = ArrowTabState.InProgress;
    }
}
