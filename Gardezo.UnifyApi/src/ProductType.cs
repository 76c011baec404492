/*
 * Three product types, implicitly numbered 0 to 2 in declaration order.
 */
namespace Gardezo.UnifyApi
{
    public enum ProductType
    {
        IM,
        F1H,
        F2H
    }
}
