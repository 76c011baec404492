namespace Gardezo.CaaCore.Iwa
{
    /// <summary>
    /// Marks an analyser as an iWA.
    /// </summary>
    public interface IIwa
    {
    }
}
