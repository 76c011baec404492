/*
 * Fixed sample values: the text First and the InProgress state.
 */
namespace Gardezo.UnifyWindows.Controls
{
    public class ArrowTabFirstDesignData
    {
        public string Text { get; } = "First";
        public ArrowTabState State { get; } = ArrowTabState.InProgress;
    }
}
