/*
 * Chooses the key for a comparison: name, length, or one of three timestamps.
 */
namespace Gardezo.Platform;

public enum CompareBy
{
	Name,
	Length,
	CreationTime,
	ModifiedTime,
	AccessedTime
}
