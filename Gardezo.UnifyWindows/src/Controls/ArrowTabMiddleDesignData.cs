/*
 * Fixed sample values: the text Middle and the InProgress state.
 */
namespace Gardezo.UnifyWindows.Controls
{
    public class ArrowTabMiddleDesignData
    {
        public string Text { get; } = "Middle";
        public ArrowTabState State { get; } = ArrowTabState.InProgress;
    }
}
