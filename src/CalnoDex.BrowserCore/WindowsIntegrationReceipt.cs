/*
 * Records describe a registry entry and the outcome of an integration, and the result may carry a
 * receipt that pairs a plan with before and after snapshots and can be redeemed once.
 */
using System.Collections.Concurrent;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace CalnoDex.BrowserCore;

public sealed record WindowsRegistryEntry(string Key, string Name, string Value);
public sealed record WindowsIntegrationResult(string Code, bool Changed = false, bool RolledBack = false, bool RollbackBlocked = false, WindowsIntegrationReceipt? Receipt = null);
public sealed class WindowsIntegrationReceipt
{
    internal readonly WindowsIntegrationPlan Plan;
    internal readonly IntegrationSnapshot Before;
    internal readonly IntegrationSnapshot After;
    internal readonly DateTimeOffset Expires;
    private int _used;
    /// <summary>
    /// Expiry is fixed at creation, ten minutes after the given time.
    /// </summary>
    internal WindowsIntegrationReceipt(WindowsIntegrationPlan plan, IntegrationSnapshot before, IntegrationSnapshot after, DateTimeOffset now) { Plan = plan; Before = before.Copy(); After = after.Copy(); Expires = now.AddMinutes(10); }
    /// <summary>
    /// Expiry is checked first, so a late call never consumes the receipt; the atomic exchange lets
    /// only one caller, even among concurrent ones, get true.
    /// </summary>
    internal bool Use(DateTimeOffset now) => now <= Expires && Interlocked.Exchange(ref _used, 1) == 0;
}
