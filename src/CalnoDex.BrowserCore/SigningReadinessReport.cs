/*
 * Records carry the inputs and per-check outcomes of a signing readiness assessment, and the
 * report gathers them. The report's authorization and verification flags are fixed to false. Its
 * manual checklist is read from SigningReadiness rather than stored per report.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace CalnoDex.BrowserCore;
public sealed record SigningReadinessOptions(string BundleDirectory, bool UserConsented = false, string? ExpectedHelperSha256 = null, Version? ExpectedHelperFileVersion = null, string? SigningPageContentSecurityPolicy = null, TimeSpan? Timeout = null);
public sealed record SigningReadinessCheck(string Id, SigningReadinessState State, string ReasonCode);
public sealed record SigningManualCheck(string Id, string Instruction);
public sealed class SigningReadinessReport
{
    public SigningReadinessState State { get; }
    public IReadOnlyList<SigningReadinessCheck> Checks { get; }
    public string? HelperFileVersion { get; }
    /// <summary>
    /// Every report returns the same shared checklist instance.
    /// </summary>
    public IReadOnlyList<SigningManualCheck> ManualChecklist => SigningReadiness.ManualChecklist;
    public bool SigningAuthorized => false;
    public bool WindowsAcceptanceVerified => false;
    public bool LiveLoopbackAccessVerified => false;
    /// <summary>
    /// ToArray copies the checks, so later changes to the caller's sequence do not reach the
    /// read-only list.
    /// </summary>
    internal SigningReadinessReport(SigningReadinessState state, IEnumerable<SigningReadinessCheck> checks, string? version = null)
    { State = state; Checks = Array.AsReadOnly(checks.ToArray()); HelperFileVersion = version; }
}
