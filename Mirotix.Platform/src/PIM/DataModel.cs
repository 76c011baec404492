/*
 * Enumerations for PIM products: product type, high or low side, and transmitter.
 */
namespace Mirotix.Platform.PIM
{
  public enum ProductType
  {
    IM,
    F1H,
    F2H
  }

  public enum ProductSide
  {
    High,
    Low
  }

  public enum TransmitterID : byte
  {
    Tx1,
    Tx2
  }
}
