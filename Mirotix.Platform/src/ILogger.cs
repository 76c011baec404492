/*
 * Logging contract taking either a plain string or a format string with arguments.
 */
namespace Mirotix.Platform
{
  public interface ILogger
  {
    void Log(string value);

    void Log(string format, params object[] args);
  }
}
