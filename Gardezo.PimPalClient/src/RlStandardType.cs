/*
 * Four return-loss standard kinds as plain values, not combinable flags.
 */
namespace Gardezo.PimPalClient
{
    public enum RlStandardType
    {
        Open,
        Low,
        High,
        Load
    }
}
