/*
 * Declares FileReceiver as an empty class with no members or behavior.
 */
namespace Gardezo.UnifyShared
{
    public class FileReceiver
    {
    }
}
