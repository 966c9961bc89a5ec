/*
 * Reads, without changing anything, three pieces of Windows state: the per-user native messaging
 * host registration, the effective afirma protocol handler, and an executable's header, file
 * version and SHA-256. Each probe turns expected failures into a SigningReadinessState (Missing,
 * Invalid, Unavailable or Unsupported) instead of throwing, but lets cancellation propagate.
 * InspectExecutable checks the path before opening the file and again after reading it. The
 * records below carry that state plus whatever data the probe could collect.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace CalnoDex.BrowserCore;

/// <summary>
/// ManifestPath is set only alongside Configured in the code shown here.
/// </summary>
internal sealed record RegistryPathObservation(SigningReadinessState State, string? ManifestPath = null);

/// <summary>
/// HasUrlProtocolMarker and Command are filled in only on the Configured result. Every failure path
/// keeps the defaults.
/// </summary>
internal sealed record ProtocolRegistration(
    SigningReadinessState State,
    bool HasUrlProtocolMarker = false,
    string? Command = null);

internal sealed record SmallFileObservation(SigningReadinessState State, byte[]? Bytes = null);

/// <summary>
/// Version and Sha256 stay null unless the caller asked for them. Version also stays null when the
/// file has no version resource.
/// </summary>
internal sealed record ExecutableObservation(
    SigningReadinessState State,
    ushort Machine = 0,
    Version? Version = null,
    string? Sha256 = null);

/// <summary>Windows implementation of the shared read-only probes.</summary>
internal sealed partial class WindowsSigningReadinessEnvironment : ISigningReadinessEnvironment
{
    public bool IsWindows => OperatingSystem.IsWindows();

    public bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

    public string LocalApplicationData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public AutoFirmaProtocolStatus ProbeAutoFirmaMarker() => AutoFirmaDetection.Probe();

    public RegistryPathObservation ReadUserNativeHostRegistration(CancellationToken ct) =>
        OperatingSystem.IsWindows() ? ReadNativeWindows(ct) : new(SigningReadinessState.Unsupported);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static RegistryPathObservation ReadNativeWindows(CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // Explicitly requests the 64-bit registry view, whatever the bitness of the current
            // process.
            using var hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            using var key = hive.OpenSubKey(
                "Software\\Chromium\\NativeMessagingHosts\\eu.calnodex.browser.signing", false);
            if (key is null)
                return new(SigningReadinessState.Missing);

            // Only REG_SZ is accepted. An expandable string or any other kind of default value is
            // reported as Invalid.
            if (key.GetValueKind("") != RegistryValueKind.String)
                return new(SigningReadinessState.Invalid);

            var value = key.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // Accepts a value of 1 to MaxPathChars characters. A null, empty or longer value, or
            // one that is not a string, gives Invalid.
            return value is { Length: > 0 and <= SigningReadiness.MaxPathChars } ? new(SigningReadinessState.Configured, value)
                : new(SigningReadinessState.Invalid);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as a state. The other catches map
            // access and registry errors to Unavailable.
            throw;
        }
        catch (IOException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (UnauthorizedAccessException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (System.Security.SecurityException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (ArgumentException)
        {
            return new(SigningReadinessState.Unavailable);
        }
    }

    public ExecutableObservation InspectExecutable(string path, bool readVersionAndHash, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // The path is validated before opening. FileShare.Read lets others read the file but
            // blocks writers while it is being inspected.
            VerifyLocalRegularPath(path);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!TryReadExecutableHeader(stream, out var machine))
                return new ExecutableObservation(SigningReadinessState.Invalid);

            Version? version = null;
            string? hash = null;
            if (readVersionAndHash)
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                if (info.FileVersion is not null)
                    version = new(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
                // Rewinds the stream because reading the header moved its position, and the hash
                // must cover the whole file.
                stream.Position = 0;
                using var incremental = System.Security.Cryptography.IncrementalHash.CreateHash(
                    System.Security.Cryptography.HashAlgorithmName.SHA256);
                var buffer = new byte[65_536];
                long total = 0;
                int read;
                while ((read = stream.Read(buffer)) != 0)
                {
                    ct.ThrowIfCancellationRequested();
                    total += read;
                    // The size cap is checked after each chunk, using the bytes actually read. For
                    // example, a file one byte over the cap is rejected on its last chunk and no
                    // hash is returned.
                    if (total > SigningReadiness.MaxExecutableBytes)
                        return new ExecutableObservation(SigningReadinessState.Invalid);
                    incremental.AppendData(buffer, 0, read);
                }
                // Gives 64 lowercase hex characters for the 32-byte digest.
                hash = Convert.ToHexStringLower(incremental.GetHashAndReset());
            }
            ct.ThrowIfCancellationRequested();
            // Checking again after reading catches a path that turned into a reparse point or a
            // directory while it was being inspected.
            VerifyLocalRegularPath(path);
            return new(SigningReadinessState.Configured, machine, version, hash);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (FileNotFoundException)
        {
            return new(SigningReadinessState.Missing);
        }
        catch (DirectoryNotFoundException)
        {
            return new(SigningReadinessState.Missing);
        }
        catch (InvalidDataException)
        {
            return new(SigningReadinessState.Invalid);
        }
        catch (IOException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (UnauthorizedAccessException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (System.Security.SecurityException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (ArgumentException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (NotSupportedException)
        {
            return new(SigningReadinessState.Unavailable);
        }
    }

    private static void VerifyLocalRegularPath(string path)
    {
        // Each rejection throws InvalidDataException, which InspectExecutable reports as Invalid.
        if (!OperatingSystem.IsWindows() ||
            !SigningReadiness.TryCanonicalLocalPath(path, out var canonical))
            throw new InvalidDataException();

        // Takes the first three characters as the drive root, for example C:\ from C:\Tools\x.exe.
        // Any drive type other than Fixed is rejected.
        if (new DriveInfo(canonical[..3]).DriveType != DriveType.Fixed)
            throw new InvalidDataException();

        // Walks from the file up to the root. Path.GetDirectoryName returns null at the root, so
        // C:\A\b.exe inspects C:\A\b.exe, then C:\A, then C:\, which makes three checks.
        string? current = canonical;
        var inspected = 0;
        while (current is not null)
        {
            // More than 66 levels is rejected, which bounds the walk.
            if (++inspected > 66)
                throw new InvalidDataException();
            // A missing file or folder throws a not-found exception here, which InspectExecutable
            // maps to Missing.
            var attributes = File.GetAttributes(current);
            // A reparse point on the file or on any ancestor folder rejects the path.
            if ((attributes & FileAttributes.ReparsePoint) is not 0)
                throw new InvalidDataException();
            // The leaf itself must not be a directory. Its ancestors obviously are.
            if (current == canonical && (attributes & FileAttributes.Directory) is not 0)
                throw new InvalidDataException();
            current = Path.GetDirectoryName(current);
        }
    }

    public ProtocolRegistration ReadEffectiveAutoFirmaProtocol(CancellationToken ct) =>
        OperatingSystem.IsWindows() ? ReadProtocolWindows(ct) : new(SigningReadinessState.Unsupported);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static ProtocolRegistration ReadProtocolWindows(CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            // Opens HKEY_CLASSES_ROOT, whose view merges per-user and machine class registrations,
            // in the 64-bit view.
            using var classes = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
            using var key = classes.OpenSubKey("afirma", false);
            if (key is null)
                return new(SigningReadinessState.Missing);

            // The "URL Protocol" value name is matched case-insensitively and must be a string.
            // Its content is not checked.
            if (!key.GetValueNames().Contains("URL Protocol", StringComparer.OrdinalIgnoreCase) ||
                key.GetValueKind("URL Protocol") != RegistryValueKind.String)
                return new(SigningReadinessState.Invalid);
            // A protocol key without a shell\open\command subkey counts as Missing, not Invalid.
            using var command = key.OpenSubKey(@"shell\open\command", false);
            if (command is null)
                return new(SigningReadinessState.Missing);
            if (command.GetValueKind("") != RegistryValueKind.String)
                return new(SigningReadinessState.Invalid);

            var value = command.GetValue("", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            // Accepts a command of 1 to MaxCommandChars characters, kept unexpanded. The marker
            // flag is true only here because the check above has already passed.
            return value is { Length: > 0 and <= SigningReadiness.MaxCommandChars } ? new(SigningReadinessState.Configured, true, value)
                : new(SigningReadinessState.Invalid);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (IOException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (UnauthorizedAccessException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (System.Security.SecurityException)
        {
            return new(SigningReadinessState.Unavailable);
        }
        catch (ArgumentException)
        {
            return new(SigningReadinessState.Unavailable);
        }
    }
}
