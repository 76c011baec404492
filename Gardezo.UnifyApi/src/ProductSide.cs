/*
 * Two product sides, High implicitly 0 and Low implicitly 1.
 */
namespace Gardezo.UnifyApi
{
    public enum ProductSide
    {
        High,
        Low
    }
}
