/*
 * Checks and prepares a profile's user-data directory before a browser launch. CheckAsync runs
 * Inspect without creating anything and turns the outcome into a report. PrepareAsync runs Inspect
 * in create mode and, on success, hands the pinned directory handles and the exclusive startup
 * gate to a ProfileLaunchLease, which later calls Recheck. Every path walk counts through a Scan
 * that caps entries and elapsed time, and failures are reduced to a ProfileSafetyCode.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace CalnoDex.BrowserCore;

/// <summary>Local preflight and launch preparation of a profile's user-data directory.</summary>
public sealed class ProfileSafety
{
    /// <summary>
    /// Inspect refuses a new private session once private-sessions holds 32 entries. Scan.Next
    /// fails on the 4097th entry visited in one operation.
    /// </summary>
    internal const int PrivateSessionRetention = 32, MaximumEntries = 4096;
    internal const string StartupGate = ".calnodex-startup.lock", BrowserLock = "lockfile", PrivateSessions = "private-sessions";
    /// <summary>
    /// Measured from the creation of each Scan, so it limits a single check, preparation or
    /// recheck.
    /// </summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(10);
    /// <summary>
    /// An access rule counts as write-like when its rights share any bit with this mask.
    /// </summary>
    private const int WriteLikeRights = 0x2 | 0x4 | 0x10 | 0x40 | 0x100 | 0x10000 | 0x40000 | 0x80000 | 0x10000000 | 0x40000000;
    private readonly TimeProvider _time;
    /// <summary>
    /// When this is null, every inspection fails with UnsupportedPlatform.
    /// </summary>
    private readonly Func<string, bool>? _shared;

    public ProfileSafety() : this(TimeProvider.System, OperatingSystem.IsWindows() ? SharedOnWindows : null) { }

    /// <param name="sharedDirectory">Whether principals other than the user, SYSTEM and Administrators may write to the directory; null on an unsupported host.</param>
    internal ProfileSafety(TimeProvider time, Func<string, bool>? sharedDirectory) { _time = time; _shared = sharedDirectory; }

    public Task<ProfileSafetyReport> CheckAsync(ProfileSafetyRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.Run(() =>
        {
            var scan = new Scan(_time, ct);
            try
            {
                using var pins = new SafetyPins(!OperatingSystem.IsWindows());
                // With prepare false, the gate is opened only if the gate file exists, and it is
                // released right away. A gate held elsewhere still makes the check fail with
                // StartupBusy.
                Inspect(request, scan, pins, false).Gate?.Dispose();
                return new ProfileSafetyReport(ProfileSafetyState.PreflightPassed, ProfileSafetyCode.PreflightPassed, scan.Count);
            }
            catch (Exception error) { return Report(error, scan.Count); }
        });
    }

    public Task<ProfileLaunchPreparation> PrepareAsync(ProfileSafetyRequest request, bool explicitLocalAction, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!explicitLocalAction) throw new InvalidOperationException("Preparar el arranque requiere una acción local explícita.");
        return Task.Run(() =>
        {
            var scan = new Scan(_time, ct);
            var pins = new SafetyPins(!OperatingSystem.IsWindows());
            FileStream? gate = null;
            try
            {
                (string target, LocalProfile[] catalog, gate) = Inspect(request, scan, pins, true);
                // On success the pins and the gate belong to the lease; on failure they are
                // disposed here.
                return new ProfileLaunchPreparation(new(ProfileSafetyState.Prepared, ProfileSafetyCode.Prepared, scan.Count),
                    new ProfileLaunchLease(this, request, target, catalog, pins, gate!, ct, _time));
            }
            catch (Exception error)
            {
                gate?.Dispose(); pins.Dispose();
                return new ProfileLaunchPreparation(Report(error, scan.Count), null);
            }
        });
    }

    private (string Target, LocalProfile[] Catalog, FileStream? Gate) Inspect(ProfileSafetyRequest request, Scan scan, SafetyPins pins, bool prepare)
    {
        // The steps run in order: platform, root path, root chain, startup gate, catalog
        // membership, then the target. The gate is therefore held while the catalog and the target
        // are read.
        if (_shared is null) Fail(ProfileSafetyCode.UnsupportedPlatform);
        string root = CanonicalLocalPath(request.RootDirectory, allowMissingFinal: true);
        Ensure(root, root, scan, pins, prepare);
        FileStream? gate = OpenGate(root, prepare);
        try
        {
            LocalProfile[] catalog = [.. ProfilePresentation.ReadCatalog(root)];
            if (!catalog.Contains(request.SelectedProfile)) Fail(ProfileSafetyCode.ProfileNotSelected);
            string target = Path.Combine(root, "profiles", request.SelectedProfile.Id);
            if (request.Mode == ProfileLaunchMode.Private)
            {
                string sessions = Path.Combine(root, PrivateSessions);
                // Every existing session entry counts against the scan limit. Next always returns
                // true, so Count gives the full number. For example, 32 entries fail, while 31
                // allow a new GUID-named session folder.
                if (Ensure(sessions, root, scan, pins, prepare)
                    && Directory.EnumerateFileSystemEntries(sessions).Count(_ => scan.Next()) >= PrivateSessionRetention)
                    Fail(ProfileSafetyCode.PrivateSessionLimit);
                target = Path.Combine(sessions, Guid.NewGuid().ToString("N"));
            }
            // In check mode, a target that does not exist yet is not an error, and CheckTarget is
            // skipped.
            if (Ensure(target, root, scan, pins, prepare)) CheckTarget(target, scan);
            return (target, catalog, gate);
        }
        catch { gate?.Dispose(); throw; }
    }

    internal void Recheck(ProfileSafetyRequest request, string target, LocalProfile[] catalog, SafetyPins pins, CancellationToken ct)
    {
        if (_shared is null) Fail(ProfileSafetyCode.UnsupportedPlatform);
        var scan = new Scan(_time, ct);
        string root = CanonicalLocalPath(request.RootDirectory);
        // The target is recomputed from the request. In normal mode it must be profiles/ followed
        // by the profile id; otherwise it must be a folder in private-sessions with the same final
        // name.
        string expected = request.Mode == ProfileLaunchMode.Normal
            ? Path.Combine(root, "profiles", request.SelectedProfile.Id)
            : Path.Combine(root, PrivateSessions, Path.GetFileName(target));
        // Recheck uses Chain rather than Ensure, so a target removed since preparation fails as
        // StateChanged, as does any change in the catalog.
        if (!string.Equals(expected, target, StringComparison.OrdinalIgnoreCase) || !catalog.Contains(request.SelectedProfile)
            || !ProfilePresentation.ReadCatalog(root).SequenceEqual(catalog) || !Chain(target, root, scan, pins))
            Fail(ProfileSafetyCode.StateChanged);
        CheckTarget(target, scan);
    }

    internal void CheckExtension(string extensionDirectory, string rootDirectory, SafetyPins pins, CancellationToken ct)
    {
        string extension = CanonicalLocalPath(extensionDirectory);
        // The extension directory must exist and lie outside the profile root. Its chain is walked
        // with no root, so the sharing test is skipped for it.
        if (Within(extension, CanonicalLocalPath(rootDirectory, allowMissingFinal: true))) Fail(ProfileSafetyCode.Unverifiable);
        if (!Chain(extension, null, new Scan(_time, ct), pins)) Fail(ProfileSafetyCode.NotDirectory);
    }

    private static void CheckTarget(string target, Scan scan)
    {
        string browserLock = Path.Combine(target, BrowserLock);
        // Any existing browser lockfile blocks the launch. One that cannot be opened exclusively
        // means ProfileInUse, and one that can be opened still yields UnverifiedBrowserLock.
        if (Attributes(browserLock) is not null)
        {
            try { using var _ = new FileStream(browserLock, FileMode.Open, FileAccess.Read, FileShare.None); }
            catch (IOException) { Fail(ProfileSafetyCode.ProfileInUse); }
            Fail(ProfileSafetyCode.UnverifiedBrowserLock);
        }
        // Only direct children are examined. Each one is counted and passed through Attributes, so
        // a link or reparse point among them fails.
        foreach (string entry in Directory.EnumerateFileSystemEntries(target)) { scan.Next(); Attributes(entry); }
    }

    private static FileStream? OpenGate(string root, bool create)
    {
        string path = Path.Combine(root, StartupGate);
        if (Attributes(path) is null && !create) return null;
        FileStream gate;
        // FileShare.None makes the gate exclusive, so a second opener gets an IOException,
        // reported as StartupBusy.
        try { gate = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new ProfileSafetyException(ProfileSafetyCode.StartupBusy); }
        // The gate must stay empty. A gate file with even one byte fails as InvalidStartupLock,
        // and the stream is closed.
        try { Attributes(path); if (gate.Length != 0) Fail(ProfileSafetyCode.InvalidStartupLock); }
        catch { gate.Dispose(); throw; }
        return gate;
    }

    private bool Ensure(string directory, string root, Scan scan, SafetyPins pins, bool create)
    {
        if (Chain(directory, root, scan, pins)) return true;
        if (!create) return false;
        // After creating the directory, the chain is walked again; if it is still missing,
        // preparation fails as StateChanged.
        Directory.CreateDirectory(directory);
        if (!Chain(directory, root, scan, pins)) Fail(ProfileSafetyCode.StateChanged);
        return true;
    }

    /// <summary>Walks the path from its filesystem root, pinning each directory; false when a part is missing.</summary>
    private bool Chain(string path, string? root, Scan scan, SafetyPins pins)
    {
        var chain = new Stack<string>();
        // Pushing from the leaf upward makes the foreach run root first. For C:\a\b it visits C:\,
        // then C:\a, then C:\a\b.
        for (string? node = path; node != null; node = Path.GetDirectoryName(node)) chain.Push(node);
        foreach (string node in chain)
        {
            scan.Next();
            // A missing part returns false; directories pinned before it stay in pins.
            if (Attributes(node) is not { } attributes) return false;
            if ((attributes & FileAttributes.Directory) == 0) Fail(ProfileSafetyCode.NotDirectory);
            // Only the root and its descendants are tested for sharing. Ancestors above the root
            // are only checked for being directories and then pinned.
            if (root is not null && Within(node, root) && _shared!(node)) Fail(ProfileSafetyCode.SharedDirectory);
            pins.Pin(node);
        }
        return true;
    }

    /// <summary>
    /// The separator in the prefix test keeps C:\root2 from counting as inside C:\root; both
    /// comparisons ignore case.
    /// </summary>
    private static bool Within(string path, string root)
        => string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
           || path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    [SupportedOSPlatform("windows")]
    private static bool SharedOnWindows(string directory)
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        foreach (FileSystemAccessRule rule in new DirectoryInfo(directory).GetAccessControl(AccessControlSections.Access)
                     .GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // A rule makes the directory shared when it allows access, is not inherit-only,
            // carries write-like rights and names a SID other than the current user, LocalSystem
            // or Builtin Administrators. Deny rules are not considered.
            if (rule.AccessControlType == AccessControlType.Allow && (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0
                && ((int)rule.FileSystemRights & WriteLikeRights) != 0 && rule.IdentityReference is SecurityIdentifier sid
                && sid != identity.User && !sid.IsWellKnown(WellKnownSidType.LocalSystemSid) && !sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid))
                return true;
        }
        return false;
    }

    internal static string CanonicalLocalPath(string path, bool allowMissingFinal = false)
    {
        // Rejects empty, whitespace, control-character and relative paths. Paths beginning with
        // two backslashes or two slashes, before or after normalization, are rejected too, which
        // covers UNC and device paths.
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl) || !Path.IsPathFullyQualified(path)) Fail(ProfileSafetyCode.Unverifiable);
        // A trailing separator is trimmed, so C:\data\ becomes C:\data. Unless allowMissingFinal
        // is set, the final path must exist and must not be a reparse point.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal)
            || full.StartsWith(@"\\", StringComparison.Ordinal) || full.StartsWith("//", StringComparison.Ordinal))
            Fail(ProfileSafetyCode.Unverifiable);
        if (!allowMissingFinal && Attributes(full) is null) Fail(ProfileSafetyCode.Unverifiable);
        return full;
    }

    internal static FileAttributes? Attributes(string path)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { return null; }
        if ((attributes & FileAttributes.ReparsePoint) != 0) Fail(ProfileSafetyCode.LinkOrReparsePoint);
        return attributes;
    }

    /// <summary>
    /// DoesNotReturn lets flow analysis treat code after a call as unreachable, so callers can use
    /// Fail where a return would otherwise be required.
    /// </summary>
    [DoesNotReturn]
    internal static void Fail(ProfileSafetyCode code) => throw new ProfileSafetyException(code);

    /// <summary>
    /// Only the code of a ProfileSafetyException survives; any other exception becomes
    /// Unverifiable, and its message is dropped.
    /// </summary>
    internal static Exception Sanitize(Exception error)
        => new ProfileSafetyException(error is ProfileSafetyException safety ? safety.Code : ProfileSafetyCode.Unverifiable);

    private static ProfileSafetyReport Report(Exception error, int inspected)
    {
        // Cancellation maps to Cancelled, UnsupportedPlatform to Unsupported, and every other code
        // to Blocked, along with the number of entries inspected so far.
        if (error is OperationCanceledException) return new(ProfileSafetyState.Cancelled, ProfileSafetyCode.Cancelled, inspected);
        ProfileSafetyCode code = ((ProfileSafetyException)Sanitize(error)).Code;
        return new(code == ProfileSafetyCode.UnsupportedPlatform ? ProfileSafetyState.Unsupported : ProfileSafetyState.Blocked, code, inspected);
    }

    /// <summary>
    /// One Scan covers one operation. Next always returns true, so it can serve as a counting
    /// predicate.
    /// </summary>
    private sealed class Scan(TimeProvider time, CancellationToken ct)
    {
        private readonly long _started = time.GetTimestamp();
        internal int Count { get; private set; }

        internal bool Next()
        {
            ct.ThrowIfCancellationRequested();
            if (++Count > MaximumEntries) Fail(ProfileSafetyCode.EnumerationLimit);
            if (time.GetElapsedTime(_started) > Deadline) Fail(ProfileSafetyCode.DeadlineExceeded);
            return true;
        }
    }

    internal sealed class SafetyPins(bool inert) : IDisposable
    {
        private readonly List<SafeFileHandle> _handles = [];

        /// <summary>Holds the directory open without delete sharing, so it cannot be renamed or removed while held.</summary>
        internal void Pin(string path)
        {
            if (inert) return;
            // An invalid handle fails the walk as Unverifiable. The list is locked so that Pin and
            // Dispose do not race.
            SafeFileHandle handle = CreateFileW(path, 0x80000000, FileShare.Read | FileShare.Write, 0, FileMode.Open, 0x02000000 | 0x00200000, 0);
            if (handle.IsInvalid) { handle.Dispose(); Fail(ProfileSafetyCode.Unverifiable); }
            lock (_handles) _handles.Add(handle);
        }

        public void Dispose()
        {
            // The list is cleared after its handles are disposed, so a second Dispose does
            // nothing.
            lock (_handles) { foreach (SafeFileHandle handle in _handles) handle.Dispose(); _handles.Clear(); }
        }

        [DllImport("kernel32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, FileShare share, nint security, FileMode mode, uint flags, nint template);
    }
}
