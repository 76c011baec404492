namespace Mirotix.Platform.Metadata
{
    /// <summary>
    /// Kinds of measurement metadata, as values of the segment's measurement type. Standard
    /// metadata describes a segment that carries a product (a PIM trace); the others, such as
    /// return loss or noise, carry none.
    /// </summary>
    public static class MetadataType
    {
        public const Gardezo.BPIM.MeasurementType Standard = Gardezo.BPIM.MeasurementType.PIM;
    }
}
