namespace Gardezo.CaaCore.Iva
{
    /// <summary>
    /// Marks an analyser as an iVA (transometer sync, sine-wave load).
    /// </summary>
    public interface IIva
    {
    }
}
