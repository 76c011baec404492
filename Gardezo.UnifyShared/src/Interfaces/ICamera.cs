using System.Threading.Tasks;

namespace Gardezo.UnifyShared.Interfaces
{
    /// <summary>
    /// The host's camera and photo picker; each returns the path of the image, or null when cancelled.
    /// </summary>
    public interface ICamera
    {
        Task<string?> TakePhoto();

        Task<string?> ChoosePhoto();
    }
}
