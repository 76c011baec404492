/*
 * Two PIM standard kinds; ToPimStandardType maps ResidualPim to Load and everything else to
 * Source.
 */
namespace Gardezo.PimPalClient
{
    public enum PimStandardType
    {
        Load,
        Source
    }
}
