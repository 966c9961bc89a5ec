/*
 * Reads, writes and restores the current user's Chromium ExtensionSettings policy in the Windows
 * registry. Read walks the 64-bit and 32-bit views of HKCU and HKLM, hashes the sorted value and
 * subkey names into a topology digest, and captures the user's ExtensionSettings string. Its flags
 * mark machine-wide policy and any other user policy. Acquire takes a session-wide named mutex
 * that is released by disposing the returned lease. Restore only rolls back when the stored value
 * still equals the expected one. Off Windows, Read returns an unreadable snapshot and the other
 * operations throw PlatformNotSupportedException.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace CalnoDex.BrowserCore;

/// <summary>RO immutable snapshot of product+local Chromium ExtensionSettings policy.</summary>
internal sealed record ExtensionPolicySnapshot(string TopologySha256, string? Settings,
    bool AdministratorPolicy, bool UserOtherPolicy, bool Readable = true)
{ public string Fingerprint => ExtensionGovernance.Digest(System.Text.Json.JsonSerializer.Serialize(new { TopologySha256, Settings, AdministratorPolicy, UserOtherPolicy, Readable })); }

/// <summary>Reads, writes and restores the per-user Chromium ExtensionSettings policy in the registry.</summary>
internal sealed class WindowsExtensionPolicyStore : IExtensionPolicyStore
{
    /// <summary>
    /// Registry names longer than this many characters make enumeration fail.
    /// </summary>
    private const int MaxNameCharacters = 256;
    /// <summary>
    /// Bounds the policy text as UTF-8. The raw buffer holds twice this plus a two-byte terminator,
    /// because REG_SZ data is UTF-16.
    /// </summary>
    private const int MaxPolicyUtf8Bytes = 32768;
    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int RegEnumValueW(Microsoft.Win32.SafeHandles.SafeRegistryHandle key,
        uint index, System.Text.StringBuilder name, ref uint nameLength, nint reserved,
        nint type, nint data, nint dataLength);
    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int RegEnumKeyExW(Microsoft.Win32.SafeHandles.SafeRegistryHandle key,
        uint index, System.Text.StringBuilder name, ref uint nameLength, nint reserved,
        nint className, nint classLength, nint lastWriteTime);
    [DllImport("advapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueExW(Microsoft.Win32.SafeHandles.SafeRegistryHandle key,
        string name, nint reserved, out uint type, [Out] byte[] data, ref uint dataLength);
    public bool CanApply => OperatingSystem.IsWindows();
    /// <summary>
    /// Off Windows, the snapshot has topology "unsupported", no settings and Readable false.
    /// </summary>
    public ExtensionPolicySnapshot Read(CancellationToken ct) => OperatingSystem.IsWindows()
        ? ReadWindows(ct) : new("unsupported", null, false, false, false);
    [System.Runtime.Versioning.SupportedOSPlatform("windows")] private static ExtensionPolicySnapshot ReadWindows(CancellationToken ct)
    {
        List<string> topology = []; string? userSettings = null; bool admin = false; bool other = false;
        // Visits four scopes in this order: 64-bit HKCU, 64-bit HKLM, 32-bit HKCU, 32-bit HKLM.
        // The order matters because the 64-bit HKCU settings become the reference for the 32-bit
        // comparison.
        foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            foreach (RegistryHive hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                ct.ThrowIfCancellationRequested();
                using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
                using RegistryKey? product = root.OpenSubKey(@"Software\Policies\Chromium", false);
                string scope = hive + ":" + view;
                string[] values = product is null ? [] : ReadNames(product, true, ct);
                string[] keys = product is null ? [] : ReadNames(product, false, ct);
                // The user's own ExtensionSettings value is left out of the topology, so writing
                // it through this store does not change the digest; any other name still does.
                IEnumerable<string> relevantValues = hive == RegistryHive.CurrentUser
                    ? values.Where(n => !n.Equals("ExtensionSettings", StringComparison.OrdinalIgnoreCase))
                    : values;
                // Names are upper-cased for the digest to match the case-insensitive sort they
                // were returned in.
                topology.Add(scope + ":V:" + System.Text.Json.JsonSerializer.Serialize(relevantValues.Select(n => n.ToUpperInvariant())));
                topology.Add(scope + ":K:" + System.Text.Json.JsonSerializer.Serialize(keys.Select(n => n.ToUpperInvariant())));
                // Any value or subkey under the machine policy key counts as administrator policy.
                // Its ExtensionSettings are never read.
                if (hive == RegistryHive.LocalMachine)
                {
                    admin |= values.Length != 0 || keys.Length != 0;
                    continue;
                }
                other |= values.Any(n => !n.Equals("ExtensionSettings", StringComparison.OrdinalIgnoreCase)) || keys.Length != 0;
                // The value is read only when its name was enumerated, so product is non-null
                // here.
                string? setting = values.Any(n => n.Equals("ExtensionSettings", StringComparison.OrdinalIgnoreCase))
                    ? ReadBoundedSettings(product!) : null;
                // The 64-bit view sets the reported settings. If the 32-bit view then shows a
                // different value, including one present and one absent, the snapshot is flagged
                // as other policy.
                if (view == RegistryView.Registry64) userSettings = setting;
                else if (setting != userSettings) other = true;
            }
        // Readable keeps its default of true here.
        return new(ExtensionGovernance.Digest(System.Text.Json.JsonSerializer.Serialize(topology)), userSettings, admin, other);
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")] private static string[] ReadNames(RegistryKey key, bool values, CancellationToken ct)
    {
        List<string> names = [];
        // Index 128 may only report the end of the list, so at most 128 names are accepted and a
        // 129th entry throws.
        for (uint i = 0; i <= 128; i++)
        {
            ct.ThrowIfCancellationRequested();
            var name = new System.Text.StringBuilder(MaxNameCharacters + 1);
            // The capacity includes room for the terminating null. On success the API sets length
            // to the name's length without it.
            uint length = MaxNameCharacters + 1;
            int result = values ? RegEnumValueW(key.Handle, i, name, ref length, 0, 0, 0, 0) : RegEnumKeyExW(key.Handle, i, name, ref length, 0, 0, 0, 0);
            // 259 is ERROR_NO_MORE_ITEMS, the normal end of enumeration. Names come back sorted
            // case-insensitively, which makes the topology independent of enumeration order.
            if (result == 259) return [.. names.Order(StringComparer.OrdinalIgnoreCase)];
            // Any other error code, including one for a name too long for the buffer, aborts the
            // read.
            if (result != 0 || length > MaxNameCharacters || i == 128) throw new InvalidDataException("policy-tree-limit-or-unreadable");
            names.Add(name.ToString());
        }
        throw new InvalidDataException("policy-tree-limit");
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")] private static string ReadBoundedSettings(RegistryKey key)
    { byte[] buffer = new byte[MaxPolicyUtf8Bytes * 2 + 2]; uint length = (uint)buffer.Length; uint type;
      // The 65538-byte buffer fits 32768 UTF-16 characters plus the terminator. A larger or
      // missing value makes the query return nonzero, which throws.
      if (RegQueryValueExW(key.Handle, "ExtensionSettings", 0, out type, buffer, ref length) != 0) throw new InvalidDataException("policy-value-unreadable-or-limit");
      return DecodeRegistryString(buffer, length, type); }
    internal static string DecodeRegistryString(byte[] buffer, uint count, uint type)
    {
        // Accepts only REG_SZ data (type 1) of even length ending in a two-byte null. Example:
        // "{}" is stored as the 6 bytes 7B 00 7D 00 00 00, so count is 6 and the first 4 bytes
        // decode to "{}".
        if (type != 1 || count < 2 || count > buffer.Length || count > MaxPolicyUtf8Bytes * 2 + 2
            || count % 2 != 0 || buffer[(int)count - 1] != 0 || buffer[(int)count - 2] != 0) throw new InvalidDataException("invalid-policy-registry-string");
        string text;
        // Decodes as little-endian UTF-16 with throwOnInvalidBytes set, so unpaired surrogates
        // raise DecoderFallbackException instead of being replaced.
        try { text = new System.Text.UnicodeEncoding(false, true, true).GetString(buffer, 0, (int)count - 2); }
        catch (System.Text.DecoderFallbackException) { throw new InvalidDataException("invalid-policy-registry-encoding"); }
        // Embedded nulls are rejected. The text must also fit in 32768 UTF-8 bytes, which 32768
        // UTF-16 characters of non-ASCII text can exceed.
        if (text.Contains('\0') || System.Text.Encoding.UTF8.GetByteCount(text) > MaxPolicyUtf8Bytes)
            throw new InvalidDataException("invalid-policy-registry-string");
        return text;
    }
    /// <summary>Session-local named mutex, waited on for up to two seconds; an abandoned mutex is taken over.</summary>
    public IDisposable Acquire(CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows-required");
        // The Local\ prefix scopes the mutex to the current logon session.
        var mutex = new Mutex(false, @"Local\CalnoDex.Browser.ExtensionGovernance.HKCU");
        // Polls with 50 ms waits so cancellation is noticed between attempts. After about two
        // seconds it gives up with IOException.
        long deadline = Environment.TickCount64 + 2000;
        // Any exit without a lease, including cancellation or timeout, disposes the mutex handle.
        try
        {
            do
            {
                ct.ThrowIfCancellationRequested();
                // An abandoned mutex is owned by this thread once AbandonedMutexException is
                // raised, so it is taken over as a normal lease.
                try { if (mutex.WaitOne(50)) return new MutexLease(mutex); }
                catch (AbandonedMutexException) { return new MutexLease(mutex); }
            } while (Environment.TickCount64 < deadline);
            throw new IOException("local-policy-busy");
        }
        catch { mutex.Dispose(); throw; }
    }
    public void Write(string settings) { if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows-required"); WriteWindows(settings); }
    /// <summary>
    /// Validates the JSON with ExtensionGovernance.ValidatePolicyJson before touching the registry.
    /// It then replaces the value in the 64-bit HKCU view, creating the key if needed, and flushes
    /// before returning.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")] private static void WriteWindows(string settings)
    { ExtensionGovernance.ValidatePolicyJson(settings); using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
      using RegistryKey product = root.CreateSubKey(@"Software\Policies\Chromium", true) ?? throw new IOException("policy-key-unavailable");
      product.SetValue("ExtensionSettings", settings, RegistryValueKind.String); product.Flush(); }
    public void Restore(string expectedSettings, string? previousSettings)
    { if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("windows-required"); RestoreWindows(expectedSettings, previousSettings); }
    [System.Runtime.Versioning.SupportedOSPlatform("windows")] private static void RestoreWindows(string expectedSettings, string? previousSettings)
    { using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
      using RegistryKey product = root.OpenSubKey(@"Software\Policies\Chromium", true) ?? throw new IOException("policy-key-unavailable");
      // Acts as a compare-and-swap. If the stored value is unreadable or not exactly
      // expectedSettings, nothing is changed and an exception is thrown.
      if (ReadBoundedSettings(product) != expectedSettings) throw new IOException("rollback-value-changed");
      // A null previous value means none existed, so the value is deleted, and a value already
      // missing is tolerated.
      if (previousSettings is null) product.DeleteValue("ExtensionSettings", false);
      else product.SetValue("ExtensionSettings", previousSettings, RegistryValueKind.String);
      product.Flush(); }
    /// <summary>
    /// Dispose must run on the thread that acquired the lease, because Mutex ownership belongs to a
    /// thread.
    /// </summary>
    private sealed class MutexLease(Mutex mutex) : IDisposable
    { public void Dispose() { mutex.ReleaseMutex(); mutex.Dispose(); } }
}
