/*
 * Logging gated by Enabled, with a Stopwatch started in the constructor; each accepted message is
 * paired with the elapsed time while m_lock is held.
 */
namespace Gardezo.Platform;

using System;
using System.Diagnostics;

public class DebugLogger : ILogger
{
    private readonly Stopwatch m_stopwatch = new Stopwatch();

    private readonly object m_lock = new object();

    public DebugLogger(bool enabled)
    {
        Enabled = enabled;
        m_stopwatch.Start();
    }

    public bool Enabled { get; set; }

    public string Category { get; set; }

    public void Log(string value)
    {
        if (Enabled)
        {
            TimeSpan ts = m_stopwatch.Elapsed;
            lock (m_lock)
            {
                if (string.IsNullOrEmpty(this.Category))
                {
                    // Elapsed time is rendered as minutes:seconds.milliseconds, so 75.5 s gives
                    // 1:15.500, followed by a tab and the message; the line is built only when
                    // Category is null or empty.
                    _ = $"{(int)ts.TotalMinutes:0}:{ts.Seconds:00}.{ts.Milliseconds:000}" + "\t" + value;
                }
            }
        }
    }

    public void Log(string format, params object[] args)
    {
        this.Log(string.Format(format, args));
    }
}
