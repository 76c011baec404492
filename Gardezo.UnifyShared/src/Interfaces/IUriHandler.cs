namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// Opens a link in the host's browser.
    /// </summary>
    public interface IUriHandler
    {
        void OpenUri(System.Uri uri);
    }
}
