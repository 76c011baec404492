/*
 * Enumerates drive kinds and whether a file-system entry is a file or a directory.
 */
namespace Gardezo.IpaCommon
{
    public enum DriveType
    {
        Internal,
        SdCard,
        Usb,
        Hidden
    }

    public enum FileType
    {
        File,
        Directory
    }
}
