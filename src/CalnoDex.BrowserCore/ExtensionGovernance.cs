/*
 * Builds, confirms and writes a Chromium ExtensionSettings policy value through an injected policy
 * store, in three steps. VerifyTarget accepts only a version 3 manifest whose key yields the
 * integrated extension id, and records the manifest's SHA-256. Prepare turns allow and block id
 * lists into sorted JSON rules, reads the current policy snapshot and returns a plan that lives
 * two minutes. Confirm turns explicit acknowledgements into a single-use consent. Apply then runs
 * under the lock and the store's acquired handle: it revalidates the target, rechecks the
 * snapshot, writes, rereads, and restores the prior value on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace CalnoDex.BrowserCore;

/// <summary>
/// Holds the verified flavor, channel and manifest digest; the constructor is internal, and
/// VerifyTarget is the shown path that builds one.
/// </summary>
public sealed class ExtensionGovernanceTarget
{
    public string IntegratedExtensionId => "cmbmfllbhmekljgddlbihgbcmpjmkgla"; public string BuildFlavor { get; } public string Channel { get; } public string ManifestSha256 { get; }
    internal ExtensionGovernanceTarget(string flavor, string channel, string digest) { BuildFlavor = flavor; Channel = channel; ManifestSha256 = digest; }
}

public sealed class ExtensionGovernancePlan
{
    /// <summary>
    /// Random per plan; the "N" format gives 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Starts at 0; Apply swaps it to 1 with Interlocked.Exchange and RequirePlan reads it with
    /// Volatile.Read, so a plan can drive at most one Apply.
    /// </summary>
    internal int Consumed;
    public ExtensionGovernanceMode Mode { get; } public ExtensionGovernanceTarget? Target { get; }
    public string PolicyJson { get; } public string PolicySha256 { get; }
    public DateTimeOffset CreatedAtUtc { get; } public DateTimeOffset ExpiresAtUtc { get; }
    public bool BlockUnlisted { get; } public int AllowCount { get; } public int BlockCount { get; }
    public bool CanApply { get; } public string Code { get; }
    public string Scope => "HKCU-user-global-Chromium-not-company-or-profile";
    public bool IntegratedProtectedFromGeneratedBlock => true;
    public bool IntegratedCannotBeDisabledByUser => false;
    public bool WindowsPolicyConsumptionValidated => false;
    /// <summary>
    /// Snapshot is the policy state read during Prepare, whose Fingerprint Apply compares with a
    /// fresh read; Owner is the creating instance, which RequirePlan demands.
    /// </summary>
    internal ExtensionPolicySnapshot Snapshot { get; } internal object Owner { get; }
    internal ExtensionGovernancePlan(object owner, ExtensionGovernanceTarget? target, ExtensionGovernanceMode mode, string policy,
        ExtensionPolicySnapshot snapshot, DateTimeOffset now, bool blockUnlisted, int allowCount, int blockCount, bool canApply, string code)
    {
        Owner = owner; Target = target; Mode = mode; PolicyJson = policy; PolicySha256 = ExtensionGovernance.Digest(policy); Snapshot = snapshot;
        // Expiry is two minutes after creation, measured on the injected clock.
        CreatedAtUtc = now; ExpiresAtUtc = now.AddMinutes(2); BlockUnlisted = blockUnlisted; AllowCount = allowCount; BlockCount = blockCount;
        CanApply = canApply; Code = code;
    }
}
public sealed class ExtensionGovernanceConsent { internal int Used; internal ExtensionGovernancePlan Plan { get; } internal DateTimeOffset ExpiresAtUtc { get; }
    /// <summary>
    /// Takes the earlier of 30 seconds after confirmation and the plan's expiry: a plan created at
    /// t=0 expires at t=120, so confirming at t=105 gives t=120, not t=135.
    /// </summary>
    internal ExtensionGovernanceConsent(ExtensionGovernancePlan plan, DateTimeOffset now) { Plan = plan; ExpiresAtUtc = now.AddSeconds(30) < plan.ExpiresAtUtc ? now.AddSeconds(30) : plan.ExpiresAtUtc; } }
public sealed record ExtensionGovernanceResult(string Code, bool RegistryDeclared, bool Changed, bool RollbackCompleted, bool Uncertain, bool AutomaticRetryAllowed = false)
{
    public bool WindowsPolicyConsumptionValidated => false;
    public bool OperatingSystemMultiCompanyIsolation => false;
}

public sealed class ExtensionGovernance
{
    public const string IntegratedExtensionId = "cmbmfllbhmekljgddlbihgbcmpjmkgla";
    public const string ChromiumPolicyKey = @"Software\Policies\Chromium";
    public const string PolicyValueName = "ExtensionSettings";
    /// <summary>
    /// Limits are 100 ids per list, 32 KiB of UTF-8 policy and 128 KiB of manifest.
    /// </summary>
    public const int MaxIdsPerList = 100, MaxPolicyBytes = 32_768, MaxManifestBytes = 131_072;
    /// <summary>
    /// _gate serializes Prepare and Apply on one instance; _ownedValue holds the last value this
    /// instance confirmed writing, so Conflict lets plans replace it.
    /// </summary>
    private readonly IExtensionPolicyStore _store; private readonly Func<DateTimeOffset> _clock; private readonly object _gate = new(); private string? _ownedValue;

    /// <summary>
    /// The public constructor uses the Windows store and the UTC clock; the internal one lets both
    /// be injected.
    /// </summary>
    public ExtensionGovernance() : this(new WindowsExtensionPolicyStore(), () => DateTimeOffset.UtcNow) { }
    internal ExtensionGovernance(IExtensionPolicyStore store, Func<DateTimeOffset> clock) { _store = store; _clock = clock; }

    public static ExtensionGovernanceTarget VerifyTarget(string flavor, string channel, byte[] manifestBytes)
    {
        if (manifestBytes is null || manifestBytes.Length is 0 or > MaxManifestBytes) throw Invalid("invalid-extension-manifest");
        string? id = null;
        try
        {
            using var doc = LocalPaths.ParseStrict(manifestBytes); var root = doc.RootElement;
            // Only an object with integer manifest_version 3 and a string key produces an id;
            // anything else leaves id null, and the check below rejects it. Bad base64 raises
            // FormatException, which maps to the same code.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("manifest_version", out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var version) && version == 3 && root.TryGetProperty("key", out var key) && key.ValueKind == JsonValueKind.String)
                id = ExtensionLaunchContract.IdFromPublicKey(Convert.FromBase64String(key.GetString()!));
        }
        catch (Exception e) when (e is JsonException or InvalidDataException or FormatException) { throw Invalid("invalid-extension-manifest"); }
        if (id != IntegratedExtensionId) throw Invalid("invalid-extension-manifest");
        // Lowercase hex SHA-256 is 64 characters, the length Prepare demands.
        return new(flavor, channel, Convert.ToHexStringLower(SHA256.HashData(manifestBytes)));
    }
    /// <summary>
    /// An id is exactly 32 characters from 'a' to 'p'; 32 'a's pass, while any uppercase letter or
    /// 'q' fails.
    /// </summary>
    public static bool IsExtensionId(string value) => value is not null && value.Length == 32 && value.All(static c => c is >= 'a' and <= 'p');
    internal static string Digest(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public ExtensionGovernancePlan Prepare(ExtensionGovernanceRequest request, ExtensionGovernanceTarget? target, ExtensionGovernanceMode mode = ExtensionGovernanceMode.Audit, CancellationToken ct = default)
    {
        // Only a chromium-upstream snapshot target with a 64-character digest is accepted, and
        // undefined mode values are rejected.
        ct.ThrowIfCancellationRequested(); if (target is null || target.BuildFlavor != "chromium-upstream" || target.Channel != "snapshot" || target.ManifestSha256.Length != 64 || !Enum.IsDefined(mode)) throw Invalid("invalid-target-or-mode");
        if (request is null) throw Invalid("invalid-request");
        var allow = ValidateIds(request.AllowIds); var block = ValidateIds(request.BlockIds);
        // The integrated id may not be blocked and no id may sit in both lists. Adding it to the
        // allow set afterwards is a no-op if already present, and guarantees the allowed entry
        // ValidatePolicyJson requires.
        if (block.Contains(IntegratedExtensionId) || allow.Overlaps(block)) throw Invalid("contradictory-policy");
        allow.Add(IntegratedExtensionId);
        // Ordinal sorting makes the JSON deterministic, so equal lists give equal strings for the
        // string comparisons against stored settings; "*" (0x2A) sorts before lowercase ids.
        var rules = new SortedDictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        if (request.BlockUnlisted) rules.Add("*", new() { ["installation_mode"] = "blocked" });
        foreach (var id in allow) rules.Add(id, new() { ["installation_mode"] = "allowed" });
        foreach (var id in block) rules.Add(id, new() { ["installation_mode"] = "blocked" });
        // Produces e.g.
        // {"*":{"installation_mode":"blocked"},"<id>":{"installation_mode":"allowed"}}, then runs
        // it through the same validator external policies face.
        string json = JsonSerializer.Serialize(rules); ValidatePolicyJson(json);
        lock (_gate)
        {
            ct.ThrowIfCancellationRequested();
            var snap = ReadSafely(ct);
            var conflict = Conflict(snap, json);
            // Precedence is conflict, then audit mode, then a store that cannot apply, then an
            // identical existing value, else consent-required; ApplyCurrentUser on a store without
            // CanApply yields windows-required.
            string code = conflict ?? (mode == ExtensionGovernanceMode.Audit ? "audit-only" : !_store.CanApply ? "windows-required" : snap.Settings == json ? "already-declared" : "consent-required");
            // Applicability is true only for ApplyCurrentUser on a capable store with no conflict,
            // so an already-declared plan can still be applied.
            bool canApply = mode == ExtensionGovernanceMode.ApplyCurrentUser && _store.CanApply && Conflict(snap, json) is null;
            return new ExtensionGovernancePlan(this, target, mode, json, snap, _clock(), request.BlockUnlisted, allow.Count, block.Count, canApply, code);
        }
    }

    public static void ValidatePolicyJson(string policyJson)
    {
        // Size is measured in UTF-8 bytes, so the limit is 1 to 32768 bytes, not characters.
        if (policyJson is null || Encoding.UTF8.GetByteCount(policyJson) is <= 0 or > MaxPolicyBytes) throw Invalid("invalid-policy-size");
        try
        {
            // Depth 4 is enough for root object, rule object and mode string.
            using var doc = JsonDocument.Parse(policyJson, new JsonDocumentOptions { MaxDepth = 4 });
            // Duplicate names, compared case-insensitively, are rejected at every level before the
            // shape is checked.
            CheckJson(doc.RootElement);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw Invalid("invalid-policy");
            int count = 0; bool integrated = false; int allow = 0, block = 0;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                // The cap of 202 members is two full lists plus the integrated id and "*". Each
                // rule must be an object with exactly one installation_mode of "allowed" or
                // "blocked".
                if (++count > 2 * MaxIdsPerList + 2 || (p.Name != "*" && !IsExtensionId(p.Name)) || p.Value.ValueKind != JsonValueKind.Object || p.Value.EnumerateObject().Count() != 1 || !p.Value.TryGetProperty("installation_mode", out var mode) || mode.ValueKind != JsonValueKind.String || mode.GetString() is not ("allowed" or "blocked")) throw Invalid("invalid-policy-rule");
                // Allowed entries may reach 101 because the integrated id is added on top of 100
                // requested ids.
                if (p.Name != "*") { if (mode.GetString() == "allowed") allow++; else block++; if (allow > MaxIdsPerList + 1 || block > MaxIdsPerList) throw Invalid("policy-list-limit"); }
                if (p.Name == IntegratedExtensionId) { if (mode.GetString() != "allowed") throw Invalid("integrated-block-forbidden"); integrated = true; }
                if (p.Name == "*" && mode.GetString() != "blocked") throw Invalid("invalid-default-rule");
            }
            if (!integrated) throw Invalid("integrated-exception-required");
        }
        catch (JsonException) { throw Invalid("invalid-policy-json"); }
    }

    /// <summary>
    /// Needs a live, unconsumed plan, both acknowledgements, and a third one when unlisted
    /// extensions are blocked; a plan that cannot apply throws with its own Code, e.g.
    /// "audit-only".
    /// </summary>
    public ExtensionGovernanceConsent Confirm(ExtensionGovernancePlan plan, bool explicitLocalConsent, bool acknowledgesUserGlobalScope, bool acknowledgesBlockingUnlisted = false, CancellationToken ct = default)
    { ct.ThrowIfCancellationRequested(); RequirePlan(plan); if (!explicitLocalConsent || !acknowledgesUserGlobalScope || (plan.BlockUnlisted && !acknowledgesBlockingUnlisted)) throw new InvalidOperationException("local-consent-and-global-scope-required"); if (!plan.CanApply) throw new InvalidOperationException(plan.Code); return new(plan, _clock()); }

    public ExtensionGovernanceResult Apply(ExtensionGovernancePlan plan, ExtensionGovernanceConsent consent, Func<ExtensionGovernanceTarget, CancellationToken, bool> revalidateVerifiedTarget, CancellationToken ct = default)
    {
        RequirePlan(plan);
        // The consent must have been made for this exact plan instance, and the store must still
        // be able to apply.
        if (consent is null || !ReferenceEquals(consent.Plan, plan) || revalidateVerifiedTarget is null || !plan.CanApply || plan.Mode != ExtensionGovernanceMode.ApplyCurrentUser || !_store.CanApply) throw new InvalidOperationException("invalid-apply-authority");
        var now = _clock();
        // Rejects a clock earlier than plan creation or past consent expiry. The consent is marked
        // used first; the plan is marked consumed only if the consent was fresh.
        if (now < plan.CreatedAtUtc || now >= consent.ExpiresAtUtc || Interlocked.Exchange(ref consent.Used, 1) != 0 || Interlocked.Exchange(ref plan.Consumed, 1) != 0) throw new InvalidOperationException("expired-or-used-consent");
        ct.ThrowIfCancellationRequested();
        // The lock and the store handle are held through revalidation, write and any rollback.
        lock (_gate)
        using (_store.Acquire(ct))
        {
            // The plan was just consumed, so consumption is allowed here while the owner and
            // two-minute expiry are still enforced.
            RequirePlan(plan, true); ct.ThrowIfCancellationRequested();
            bool same;
            // The callback decides whether the target still matches; cancellation is rethrown only
            // when this token asked for it, and any other exception becomes a failed result.
            try { same = revalidateVerifiedTarget(plan.Target!, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch { return new("target-revalidation-failed", false, false, false, false); }
            // Expiry is checked again because the callback may take time.
            if (!same) return new("target-changed", false, false, false, false); RequirePlan(plan, true); if (_clock() >= consent.ExpiresAtUtc) return new("consent-expired-during-revalidation", false, false, false, false); ct.ThrowIfCancellationRequested();
            // A fresh read must show no conflict and the Prepare-time fingerprint; otherwise
            // nothing is written.
            var before = ReadSafely(ct); var c = Conflict(before, plan.PolicyJson); if (c is not null) return new(c, false, false, false, false);
            if (before.Fingerprint != plan.Snapshot.Fingerprint) return new("policy-snapshot-changed", false, false, false, false);
            // An identical value counts as declared with Changed false.
            if (before.Settings == plan.PolicyJson) return new("already-declared-not-consumption-validated", true, false, false, false);
            ValidatePolicyJson(plan.PolicyJson); ct.ThrowIfCancellationRequested(); RequirePlan(plan, true); if (_clock() >= consent.ExpiresAtUtc) return new("consent-expired-before-write", false, false, false, false);
            try
            {
                _store.Write(plan.PolicyJson); ct.ThrowIfCancellationRequested();
                var after = ReadSafely(ct);
                // The store must still be readable with the same topology hash, hold exactly the
                // plan's value, and show no new administrator or other user policy; any mismatch
                // throws into the rollback path.
                if (!after.Readable || after.TopologySha256 != before.TopologySha256 || after.Settings != plan.PolicyJson || after.AdministratorPolicy || after.UserOtherPolicy) throw new IOException("post-write-conflict");
                // Recording ownership lets later plans overwrite this value without an
                // unowned-policy conflict.
                _ownedValue = plan.PolicyJson;
                return new("registry-declared-not-consumption-validated", true, true, false, false);
            }
            catch
            {
                // Recovery reads ignore the token, so cancellation cannot abandon a rollback.
                var observed = ReadSafely(CancellationToken.None);
                // An unchanged value means there is nothing to undo.
                if (observed.Readable && observed.Settings == before.Settings) return new("write-not-observed", false, false, false, false);
                if (observed.Readable && observed.Settings == plan.PolicyJson)
                {
                    // Restore puts back the value seen before the write, possibly null, and
                    // success is reported only if a reread confirms it.
                    try { _store.Restore(plan.PolicyJson, before.Settings); var restored = ReadSafely(CancellationToken.None); if (restored.Readable && restored.Settings == before.Settings) return new(ct.IsCancellationRequested ? "cancelled-rolled-back" : "failed-rolled-back", false, true, true, false); }
                    catch { }
                }
                // Ownership is cleared and Uncertain set when the final state cannot be confirmed.
                _ownedValue = null; return new("registry-state-uncertain-review-required", false, true, false, true);
            }
        }
    }

    public string Export(ExtensionGovernancePlan plan, bool explicitLocalGesture, CancellationToken ct = default)
    {
        // Export works on consumed plans, but not on foreign or expired ones.
        ct.ThrowIfCancellationRequested(); RequirePlan(plan, true); if (!explicitLocalGesture) throw new InvalidOperationException("local-export-gesture-required");
        // The policy is parsed back so it embeds as a JSON object rather than a string;
        // postWriteSnapshotConfirmed is computed from the snapshot stored in the plan at Prepare
        // time.
        return JsonSerializer.Serialize(new { schemaVersion = 1, tool = "calnodex-extension-governance-preview", mode = plan.Mode == ExtensionGovernanceMode.Audit ? "audit" : "apply-HKCU", scope = plan.Scope, flavor = plan.Target!.BuildFlavor, channel = plan.Target.Channel, integratedExtensionId = IntegratedExtensionId, integratedProtectedFromGeneratedBlock = true, integratedCannotBeDisabledByUser = false, windowsPolicyConsumptionValidated = false, operatingSystemMultiCompanyIsolation = false, postWriteSnapshotConfirmed = plan.Snapshot.Readable && plan.Snapshot.Settings == plan.PolicyJson, inputPolicyDigest = plan.PolicySha256, generatedPolicy = JsonSerializer.Deserialize<JsonElement>(plan.PolicyJson), code = plan.Code, canApply = plan.CanApply, machineWideFlavors = false }, new JsonSerializerOptions { WriteIndented = true });
    }

    private void RequirePlan(ExtensionGovernancePlan? plan, bool allowConsumed = false)
    { if (plan is null || !ReferenceEquals(plan.Owner, this)) throw new InvalidOperationException("foreign-plan"); var now=_clock(); if (now < plan.CreatedAtUtc || now >= plan.ExpiresAtUtc || (!allowConsumed && Volatile.Read(ref plan.Consumed) != 0)) throw new InvalidOperationException("expired-or-used-plan"); }
    /// <summary>
    /// Checked in order: unreadable, administrator policy, other user policy, then an existing
    /// value that differs from both the wanted and the owned value; a null value is not a conflict.
    /// </summary>
    private string? Conflict(ExtensionPolicySnapshot snapshot, string wanted) => !snapshot.Readable ? "policy-unreadable" : snapshot.AdministratorPolicy ? "administrator-policy-conflict" : snapshot.UserOtherPolicy ? "existing-user-policy-conflict" : snapshot.Settings is not null && snapshot.Settings != wanted && snapshot.Settings != _ownedValue ? "unowned-extension-policy-conflict" : null;
    /// <summary>
    /// Any store failure except requested cancellation becomes an unreadable snapshot, which
    /// Conflict reports as policy-unreadable.
    /// </summary>
    private ExtensionPolicySnapshot ReadSafely(CancellationToken ct) { ct.ThrowIfCancellationRequested(); try { var snap = _store.Read(ct); ct.ThrowIfCancellationRequested(); return snap; } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; } catch { return new("unreadable", null, false, false, false); } }
    /// <summary>
    /// Ids are compared ordinally, and a repeated id fails like an invalid one.
    /// </summary>
    private static HashSet<string> ValidateIds(IReadOnlyList<string> ids) { if (ids is null || ids.Count > MaxIdsPerList) throw Invalid("invalid-id-list-size"); int n=ids.Count; if (n is < 0 or > MaxIdsPerList) throw Invalid("invalid-id-list-size"); var set=new HashSet<string>(StringComparer.Ordinal); for(int i=0;i<n;i++) if(!IsExtensionId(ids[i])||!set.Add(ids[i])) throw Invalid("invalid-or-duplicate-id"); return set; }
    private static void CheckJson(JsonElement element)
    { if (element.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); foreach (var p in element.EnumerateObject()) { if (!names.Add(p.Name)) throw Invalid("duplicate-json-field"); CheckJson(p.Value); } } else if (element.ValueKind == JsonValueKind.Array) foreach (var child in element.EnumerateArray()) CheckJson(child); }
    /// <summary>
    /// Validation failures surface as InvalidDataException carrying the code, while authority and
    /// consent failures use InvalidOperationException.
    /// </summary>
    private static InvalidDataException Invalid(string code) => new(code);
}
