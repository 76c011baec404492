namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// Shows a file in the host's viewer for its type.
    /// </summary>
    public interface IFileViewer
    {
        void View(string type, string fileName);
    }
}
