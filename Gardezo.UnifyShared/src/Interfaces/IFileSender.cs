namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// Hands a file to another program of the host (share, open with).
    /// </summary>
    public interface IFileSender
    {
        void Send(string type, string fileName, string title);
    }
}
