using System.Buffers.Binary;

namespace CalnoDex.BrowserCore;

internal sealed partial class WindowsSigningReadinessEnvironment
{
    public SmallFileObservation ReadSmallFile(string path, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            VerifyLocalRegularPath(path);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Empty files and files over the manifest cap are Invalid.
            if (stream.Length is 0 or > SigningReadiness.MaxManifestBytes)
                return new(SigningReadinessState.Invalid);
            var bytes = new byte[stream.Length];
            // A short read, or an extra byte after the expected length, means the file changed
            // during the read and yields Invalid.
            if (stream.ReadAtLeast(bytes, bytes.Length, false) != bytes.Length || stream.ReadByte() != -1)
                return new(SigningReadinessState.Invalid);
            ct.ThrowIfCancellationRequested();
            VerifyLocalRegularPath(path);
            return new(SigningReadinessState.Configured, bytes);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return new(SigningReadinessState.Missing); }
        catch (InvalidDataException) { return new(SigningReadinessState.Invalid); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            return new(SigningReadinessState.Unavailable);
        }
    }

    internal static bool TryReadExecutableHeader(Stream stream, out ushort machine)
    {
        machine = 0;
        Span<byte> header = stackalloc byte[64];
        // A seekable stream is needed, at least as long as the 64-byte DOS header.
        if (!stream.CanSeek || !stream.CanRead || stream.Length < header.Length) return false;
        stream.Position = 0;
        if (stream.ReadAtLeast(header, header.Length, false) != header.Length || header[0] != 'M' || header[1] != 'Z') return false;
        // The PE header offset is stored at 0x3C in the DOS header.
        var offset = BinaryPrimitives.ReadInt32LittleEndian(header[0x3C..]);
        // The offset must lie past the DOS header and leave 6 bytes for "PE\0\0" and the machine
        // field; for a 200-byte file it may be at most 194. Negative offsets fail the first test.
        if (offset < header.Length || offset > stream.Length - 6) return false;
        Span<byte> pe = stackalloc byte[6];
        stream.Position = offset;
        if (stream.ReadAtLeast(pe, pe.Length, false) != pe.Length || !pe[..4].SequenceEqual("PE\0\0"u8)) return false;
        machine = BinaryPrimitives.ReadUInt16LittleEndian(pe[4..]);
        return true;
    }
}
