namespace Obronex.Meter.Tests;

static class TestFolders
{
    /// <summary>A new empty folder under the system's temporary folder.</summary>
    internal static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "obronex-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
