namespace Gardezo.CaaCommon
{
    /// <summary>
    /// ADC sampling parameters: samples averaged per point and samples skipped before averaging.
    /// </summary>
    public class AdcParams
    {
        public AdcParams(byte averageFactor, byte delaySamples)
        {
            AverageFactor = averageFactor;
            DelaySamples = delaySamples;
        }

        public byte AverageFactor { get; set; }
        public byte DelaySamples { get; set; }
    }
}
