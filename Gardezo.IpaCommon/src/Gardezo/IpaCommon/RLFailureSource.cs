/*
 * Source passed to RLTestFailedEventHandler along with the affected front ports.
 */
namespace Gardezo.IpaCommon
{
    public enum RLFailureSource
    {
        IPA,
        RTF
    }
}
