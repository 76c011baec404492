/*
 * Message carrying a Handled flag that receivers can set and check.
 */
namespace Gardezo.Platform.Pim;

public interface IMessage
{
	bool Handled { get; set; }
}
