/*
 * Keys for ordering items by name, length, or creation, modification or access time.
 */
namespace Mirotix.Platform
{
  public enum CompareBy
  {
    Name,
    Length,
    CreationTime,
    ModifiedTime,
    AccessedTime
  }
}
