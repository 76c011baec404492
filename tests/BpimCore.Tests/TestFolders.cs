// Some managers create folders relative to the working directory: the tests that build them
// change it, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BpimCore.Tests;

internal sealed class TempFolder : IDisposable
{
    public TempFolder()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BpimCoreTests_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

internal static class Shipped
{
    /// <summary>The back end's Configuration/Core folder, copied beside the tests.</summary>
    public static string CoreFolder => Path.Combine(AppContext.BaseDirectory, "Configuration", "Core");

    public static string Core(string fileName) => Path.Combine(CoreFolder, fileName);
}
