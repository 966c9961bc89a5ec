/*
 * Gives each test its own empty temporary folder under a "calnodex-" prefix and deletes it
 * recursively on disposal.
 */
namespace CalnoDex.Tests;

/// <summary>A temporary folder removed after the test.</summary>
internal sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("calnodex-").FullName;
    /// <summary>
    /// Fully qualified because the Path property shadows the System.IO.Path type inside this class.
    /// </summary>
    public string Combine(params string[] parts) => System.IO.Path.Combine([Path, .. parts]);
    /// <summary>
    /// An IOException during deletion is swallowed so a file still held open does not fail the
    /// test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
