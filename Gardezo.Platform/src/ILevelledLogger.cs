/*
 * Adds error, warning, info and debug logging to ILogger; errors also carry an exception.
 */
using System;

namespace Gardezo.Platform;

public interface ILevelledLogger : ILogger
{
	void LogError(string value, Exception exception);
	void LogWarning(string value);
	void LogInfo(string value);
	void LogDebug(string value);
}
