/*
 * Maps a sweep kind to the PIM standard it uses.
 */
namespace Gardezo.PimPalClient
{
    public static class SweepTypeExtensions
    {
        /// <summary>
        /// Only ResidualPim yields Load; the discard arm sends every other kind, including non-PIM
        /// sweeps such as Dtf, to Source.
        /// </summary>
        public static PimStandardType ToPimStandardType(this SweepType sweepType) =>
            sweepType switch
            {
                SweepType.ResidualPim => PimStandardType.Load,
                _ => PimStandardType.Source
            };
    }
}
