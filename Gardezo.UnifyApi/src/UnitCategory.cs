/*
 * Nine unit categories, implicitly numbered 0 to 8 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum UnitCategory
    {
        Complex,
        Power,
        Loss,
        Phase,
        Distance,
        Frequency,
        Real,
        Imaginary,
        Time
    }
}
