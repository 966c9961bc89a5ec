/*
 * Tests engine updates against a fake HTTP handler that imitates the snapshot bucket. The handler
 * serves a LAST_CHANGE revision, object metadata carrying size, generation and MD5, and the zip
 * itself. Each test runs BrowserUpdater over a test bundle and an engines cache folder, then
 * checks what CurrentAsync selects afterwards.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class EngineUpdateTests
{
    const string NewRevision = "1234568", NewVersion = "121.0.6100.0";

    /// <summary>Serves LAST_CHANGE, the object metadata and the snapshot zip of the official bucket.</summary>
    sealed class Snapshots(string lastChange, byte[] zip, byte[] md5) : HttpMessageHandler
    {
        public List<Uri> Requests { get; } = [];
        /// <summary>
        /// Only three request shapes get 200; any other request gets 404. Every request is recorded
        /// so tests can count them. The zip is served only at the revision's path with
        /// generation=42, the same value the metadata reports.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            Requests.Add(uri);
            byte[]? body = uri.AbsolutePath == "/chromium-browser-snapshots/Win_x64/LAST_CHANGE" ? Encoding.UTF8.GetBytes(lastChange)
                : uri.AbsolutePath.StartsWith("/storage/v1/b/chromium-browser-snapshots/o/") ? Encoding.UTF8.GetBytes(
                    $$"""{"size":"{{zip.Length}}","generation":"42","md5Hash":"{{Convert.ToBase64String(md5)}}"}""")
                : uri.PathAndQuery == $"/chromium-browser-snapshots/Win_x64/{lastChange}/chrome-win.zip?generation=42" ? zip : null;
            return Task.FromResult(body is null ? new HttpResponseMessage(HttpStatusCode.NotFound)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body), RequestMessage = request });
        }
    }

    /// <summary>
    /// Builds an uncompressed zip holding a test executable and 4096 random bytes of resources
    /// under chrome-win/. The random content makes each zip, and so its MD5, different.
    /// </summary>
    static byte[] SnapshotZip()
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, bytes) in new[] { ("chrome-win/chrome.exe", TestBundle.WindowsX64Executable()), ("chrome-win/resources.pak", RandomNumberGenerator.GetBytes(4096)) })
            {
                using var entry = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                entry.Write(bytes);
            }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The installed engine's version comes from readVersion, which is fixed here to NewVersion.
    /// </summary>
    static Task<BrowserInstallation> Update(string bundle, string cache, Snapshots snapshots)
        => BrowserUpdater.UpdateWithClientAsync(bundle, cache, new HttpClient(snapshots), null, default, timeProvider: null, readVersion: _ => NewVersion);

    [Fact]
    public async Task InstallsAndSelectsNewerRevisionWithBundleExtension()
    {
        using var folder = new TestFolder();
        var bundle = TestBundle.Create(folder.Combine("bundle"));
        var cache = folder.Combine("engines");
        var zip = SnapshotZip();

        var updated = await Update(bundle, cache, new Snapshots(NewRevision, zip, MD5.HashData(zip)));

        Assert.Equal((NewVersion, NewRevision), (updated.Version, updated.Revision));
        var current = await BrowserUpdater.CurrentAsync(bundle, cache);
        // The new revision is installed under cache/<revision>, with the bundle's extension copied
        // beside it and the zip's chrome-win files listed under chromium/.
        Assert.Equal((NewRevision, Path.Combine(cache, NewRevision)), (current.Revision, current.InstallationDirectory));
        Assert.Equal(File.ReadAllBytes(Path.Combine(bundle, "extension", "manifest.json")),
            File.ReadAllBytes(Path.Combine(cache, NewRevision, "extension", "manifest.json")));
        Assert.Contains(current.Files, f => f.Name == "chromium/resources.pak");
    }

    [Theory]
    [InlineData(TestBundle.Revision)]
    [InlineData("1234000")]
    public async Task KeepsCurrentEngineWhenLastChangeIsNotNewer(string lastChange)
    {
        using var folder = new TestFolder();
        var bundle = TestBundle.Create(folder.Combine("bundle"));
        var cache = folder.Combine("engines");
        // When the revision equals or is below the bundle's, the update stops after the single
        // LAST_CHANGE request. The empty zip and the zero MD5 are never used, and selected.json is
        // not written.
        var snapshots = new Snapshots(lastChange, [], new byte[16]);

        var current = await Update(bundle, cache, snapshots);

        Assert.Equal(TestBundle.Revision, current.Revision);
        Assert.Single(snapshots.Requests);
        Assert.False(File.Exists(Path.Combine(cache, "selected.json")));
    }

    [Fact]
    public async Task RefusesDownloadWhoseMd5DiffersAndSelectsNothing()
    {
        using var folder = new TestFolder();
        var bundle = TestBundle.Create(folder.Combine("bundle"));
        var cache = folder.Combine("engines");
        var zip = SnapshotZip();

        // Metadata reporting the MD5 of different bytes makes the download fail. Only the update
        // lock file remains in the cache, and the bundle's revision stays current.
        await Assert.ThrowsAsync<InvalidDataException>(() => Update(bundle, cache, new Snapshots(NewRevision, zip, MD5.HashData([1]))));

        Assert.Equal([".update.lock"], Directory.EnumerateFileSystemEntries(cache).Select(Path.GetFileName));
        Assert.Equal(TestBundle.Revision, (await BrowserUpdater.CurrentAsync(bundle, cache)).Revision);
    }
}
