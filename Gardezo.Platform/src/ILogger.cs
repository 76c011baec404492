/*
 * Logs a plain string, or a composite format string with its arguments.
 */
namespace Gardezo.Platform;

public interface ILogger
{
	void Log(string value);
	void Log(string format, params object[] args);
}
