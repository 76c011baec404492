/*
 * Checks that ExceptionManager writes a logged exception to a text file in its folder, named by a
 * timestamp ending in Z. Dialog, restart and exception handling are switched off, so the test
 * touches only the file system.
 */
using System;
using System.IO;
using Gardezo.UtilityCommon;

namespace Utility.Tests;

public class WinFormsSideTests
{
    [Fact]
    public void LogException_writes_the_exception_text_file()
    {
        // A fresh, uniquely named folder ensures the single file found is this test's.
        var dir = Path.Combine(Path.GetTempPath(), "exc-" + Guid.NewGuid().ToString("N"));
        var manager = new ExceptionManager("Test App", dir, useDefaultDialog: false, autoRestart: false, handleExceptions: false);
        Exception caught;
        try { throw new InvalidOperationException("sweep failed"); } catch (Exception e) { caught = e; }

        Assert.True(manager.LogException(caught, false));

        var file = Assert.Single(Directory.GetFiles(dir, "*.txt"));
        // The name is a dash-separated year, month, day, hour, minute and second ending in Z.
        Assert.Matches(@"\d{4}-\d{2}-\d{2}-\d{2}-\d{2}-\d{2}Z\.txt$", file);
        Assert.Contains("Exception Message:     sweep failed", File.ReadAllText(file));
        Directory.Delete(dir, true);
    }
}
