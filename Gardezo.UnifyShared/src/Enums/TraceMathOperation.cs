namespace Gardezo.UnifyShared.Enums
{
    /// <summary>
    /// The operation a math trace applies to two traces; Nop leaves the trace as measured.
    /// </summary>
    public enum TraceMathOperation
    {
        Nop,
        Add,
        Subtract
    }
}
