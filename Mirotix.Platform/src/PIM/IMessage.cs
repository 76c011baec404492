/*
 * Message contract with a settable flag recording whether it has been handled.
 */
namespace Mirotix.Platform.PIM
{
  public interface IMessage
  {
    bool Handled { get; set; }
  }
}
