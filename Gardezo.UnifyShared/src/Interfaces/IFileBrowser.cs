using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// The host's open and save dialogs; the result is null when cancelled.
    /// </summary>
    public interface IFileBrowser
    {
        Task<FileResult> SaveFile(FileRequest request);

        Task<FileResult> OpenFile(FileRequest request);
    }
}
