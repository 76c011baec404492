namespace Gardezo.AisgLibrary
{
    /// <summary>
    /// Common type of the TMA configuration header layouts (TMAConfigHeader100, TMAConfigHeader20x,
    /// TMAConfigHeader300) that ITMANode.GetConfigurationHeader returns.
    /// </summary>
    public interface ITMAConfigHeader
    {
    }
}
