/*
 * Runs a local, consent-gated readiness probe of a signing setup on Windows x64 and returns a
 * report that holds separate per-prerequisite states plus one overall state. ProbeAsync validates
 * the options and takes a process-wide single-slot gate without waiting. It then runs ProbeCore on
 * the thread pool under a timeout. ProbeCore asks an ISigningReadinessEnvironment for registry
 * data, executable inspections and small file reads, and judges each answer with the static
 * validators below. Every early exit builds its report through Incomplete, and every report also
 * carries checks that nothing here verifies; ExportReport serialises a report to JSON with fixed
 * flags.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace CalnoDex.BrowserCore;

/// <summary>
/// Conservador diagnóstico local de firma. No lanza AutoFirma, no realiza peticiones
/// al puerto local, no firma PDFs, no escanea carpetas ni toca la caché de AutoFirma.
/// Cada prerequisito conserva su dimensión independiente: una señal positiva no
/// certifica Authenticode, sello de tiempo, cadena PDF, revocación ni aptitud para
/// la sede destino.
/// </summary>
public static class SigningReadiness
{
	/// <summary>
	/// ValidateNativeManifest requires this value in the "name" property, and ProbeCore uses it to
	/// build the expected manifest file name.
	/// </summary>
	public const string HostName = "eu.calnodex.browser.signing";
	/// <summary>
	/// Compared with the ID derived from the bundled manifest key in ValidateExtensionManifest; it
	/// also forms the only allowed origin in the native-host manifest.
	/// </summary>
	public const string ExtensionId = "cmbmfllbhmekljgddlbihgbcmpjmkgla";
	public const int NativeProtocolVersion = 1;
	/// <summary>
	/// Upper size for any manifest passed to ParseManifest; an empty byte array is rejected as
	/// well.
	/// </summary>
	public const int MaxManifestBytes = 64 * 1024;
	public const int MaxPathChars = 1024;
	/// <summary>
	/// TryParseAutoFirmaCommand rejects registry commands longer than this before any parsing.
	/// </summary>
	public const int MaxCommandChars = 2048;
	/// <summary>
	/// Caps the policy text in ValidateLoopbackPolicy and is also reused as the cap on the base64
	/// key text in ValidateExtensionManifest.
	/// </summary>
	public const int MaxCspChars = 8192;
	public const long MaxExecutableBytes = 256L * 1024 * 1024;

	/// <summary>
	/// ValidateLoopbackPolicy returns Configured only when connect-src lists exactly these three
	/// origins plus 'self'; the comparison is ordinal, so case must match.
	/// </summary>
	public static IReadOnlyList<string> KnownLoopbackEndpoints { get; } = Array.AsReadOnly(
		["wss://127.0.0.1:63117", "wss://127.0.0.1:63118", "wss://127.0.0.1:63119"]);

	/// <summary>
	/// Fixed guidance for steps that must be done by hand; the probe evaluates none of them.
	/// </summary>
	public static IReadOnlyList<SigningManualCheck> ManualChecklist { get; } = Array.AsReadOnly<SigningManualCheck>(
	[
		new("windows-pilot", "Validar en Windows x64 autorizado, sin permisos de administrador. Compilar o probar en Linux no acredita aceptación Windows."),
		new("native-coordination", "En una sesión manual autorizada, comprobar el host v1 y la coordinación entre ventanas/perfiles. Este preflight no inicia el helper ni lee o libera operaciones pendientes."),
		new("loopback-tls", "Revisar instalador oficial AutoFirma, confianza TLS local y CSP HTTPS aplicada con WSS exacto 127.0.0.1:63117–63119. No relajar TLS/CSP ni escanear puertos."),
		new("certificate-metadata", "Consultar metadatos solo con consentimiento separado mediante LocalCertificates.Read; LocalMachine requiere su propia casilla. Fechas/KeyUsage/asociación de clave no validan cadena, revocación ni aptitud PDF."),
		new("tls-selector", "Validar por separado el selector de autenticación TLS del fork Chromium. Los metadatos Windows y AutoFirma no prueban que el selector esté compilado, activo o aceptado en una sede."),
		new("pdf-review", "Revisar un PDF local terminado, límites/XFA, apariencia y bytes devueltos en la pantalla de firma existente. AutoFirma elige certificado y realiza la criptografía; no presentar trámites ni firmar documentos reales durante pruebas."),
		new("human-operation", "Toda firma necesita autorización específica y gesto humano en la pantalla existente. Cancelar la espera web no detiene AutoFirma; recuperar una operación pendiente exige confirmar cierre nativo.")
	]);
	/// <summary>
	/// Only checks with these seven ids feed Aggregate. The extra checks added by
	/// AddUnverifiedChecks are reported but never change the overall state.
	/// </summary>
	private static readonly string[] RequiredIds = ["windows", "afirma-protocol", "bundled-helper", "extension-identity", "native-host", "helper-version", "loopback-policy"];
	/// <summary>
	/// Allows one physical probe at a time across the process. ProbeAsync takes it with Wait(0), so
	/// a second caller gets "probe-busy" instead of queueing. The worker releases it when ProbeCore
	/// ends, not when the caller stops waiting.
	/// </summary>
	private static readonly SemaphoreSlim PhysicalProbeGate = new(1, 1);

	/// <summary>
	/// Binds the real Windows environment; the internal overload accepts any
	/// ISigningReadinessEnvironment implementation.
	/// </summary>
	public static Task<SigningReadinessReport> ProbeAsync(
		SigningReadinessOptions options,
		CancellationToken cancellationToken = default) =>
		ProbeAsync(options, new WindowsSigningReadinessEnvironment(), cancellationToken);

	internal static async Task<SigningReadinessReport> ProbeAsync(
		SigningReadinessOptions options,
		ISigningReadinessEnvironment environment,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(environment);
		// Consent, cancellation, timeout range and the gate are checked in this order, and none of
		// these steps touches the environment. The default timeout is 5 s and the accepted range
		// is 100 ms to 15 s inclusive, so a 50 ms timeout yields Invalid "invalid-timeout".
		if (!options.UserConsented)
			return Incomplete(SigningReadinessState.NotChecked, "local-consent-required");
		if (cancellationToken.IsCancellationRequested)
			return Incomplete(SigningReadinessState.Cancelled, "cancelled");
		var timeout = options.Timeout ?? TimeSpan.FromSeconds(5);
		if (timeout < TimeSpan.FromMilliseconds(100) || timeout > TimeSpan.FromSeconds(15))
			return Incomplete(SigningReadinessState.Invalid, "invalid-timeout");
		if (!PhysicalProbeGate.Wait(0))
			return Incomplete(SigningReadinessState.NotChecked, "probe-busy");
		// The linked source lets both the caller's token and the timeout path below cancel the
		// worker.
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		var workerToken = stop.Token;
		var worker = Task.Run(() =>
		{
			// Turns cancellation into Cancelled and any other exception into Unavailable, so
			// failures in ProbeCore come back as reports, not exceptions. The finally block frees
			// the gate even after the caller has already returned on timeout.
			try { return ProbeCore(options, environment, workerToken); }
			catch (OperationCanceledException) { return Incomplete(SigningReadinessState.Cancelled, "cancelled"); }
			catch (Exception) { return Incomplete(SigningReadinessState.Unavailable, "local-observation-unavailable"); }
			finally { PhysicalProbeGate.Release(); }
		});
		try
		{
			// WaitAsync only stops the waiting, and the worker keeps running until it observes
			// workerToken. A result that arrives after the caller cancelled is still replaced by
			// Cancelled.
			var result = await worker.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
			return cancellationToken.IsCancellationRequested ? Incomplete(SigningReadinessState.Cancelled, "cancelled") : result;
		}
		catch (TimeoutException)
		{
			// Cancels the abandoned worker at its next cancellation check. The gate stays held
			// until then, so an immediate retry can still get "probe-busy".
			stop.Cancel();
			return Incomplete(SigningReadinessState.NotChecked, "timed-out");
		}
		catch (OperationCanceledException)
		{
			stop.Cancel();
			return Incomplete(SigningReadinessState.Cancelled, "cancelled");
		}
	}

	private static SigningReadinessReport ProbeCore(
		SigningReadinessOptions options,
		ISigningReadinessEnvironment environment,
		CancellationToken ct)
	{
		ct.ThrowIfCancellationRequested();
		// Incomplete stamps Unsupported on all seven required ids and on the three unverified
		// checks that follow that flag.
		if (!environment.IsWindows || !environment.Is64BitOperatingSystem)
			return Incomplete(SigningReadinessState.Unsupported, "requires-windows-x64");
		// The bundle directory must pass the canonical path rules. The optional digest must be 64
		// hex characters and the optional version must have all four parts. A null value means
		// "not supplied" and later yields NotChecked, not Invalid.
		if (!TryCanonicalLocalPath(options.BundleDirectory, out var bundleRoot) ||
			(options.ExpectedHelperSha256 != null && !IsDigest(options.ExpectedHelperSha256)) ||
			(options.ExpectedHelperFileVersion != null && !IsFileVersion(options.ExpectedHelperFileVersion)))
			return Incomplete(SigningReadinessState.Invalid, "invalid-installation-input");

		var checks = new List<SigningReadinessCheck> { Check("windows", SigningReadinessState.Configured, "windows-x64-observed") };
		// Both paths are fixed relative to the canonical bundle root, which never ends in a
		// backslash, so the concatenation has exactly one separator.
		var helperPath = bundleRoot + @"\signing-host\CalnoDex.SigningHost.exe";
		var manifestPath = bundleRoot + @"\extension\manifest.json";

		ct.ThrowIfCancellationRequested();
		var marker = environment.ProbeAutoFirmaMarker();
		// An out-of-range enum value from the environment is recorded as Invalid, and the protocol
		// registration is then never read.
		if (!Enum.IsDefined(marker))
		{
			checks.Add(Check("afirma-protocol", SigningReadinessState.Invalid, "invalid-marker-state"));
		}
		else
		{
		var registration = environment.ReadEffectiveAutoFirmaProtocol(ct);
		var protocolState = Normalize(registration.State);
		// A Configured registration is only provisional. It also needs the Registered marker, the
		// URL protocol marker and a command that parses to an AutoFirma executable. The inspection
		// of that executable then decides the final state.
		if (protocolState == SigningReadinessState.Configured)
		{
			if (marker != AutoFirmaProtocolStatus.Registered || !registration.HasUrlProtocolMarker ||
				!TryParseAutoFirmaCommand(registration.Command, out var registeredExecutable))
				protocolState = SigningReadinessState.Invalid;
			else
				protocolState = Normalize(environment.InspectExecutable(registeredExecutable, false, ct).State);
		}
		checks.Add(Check("afirma-protocol", protocolState, protocolState == SigningReadinessState.Configured ? "effective-handler-pe-observed-not-authenticated" : "effective-handler-not-verified"));
		}

		ct.ThrowIfCancellationRequested();
		var helper = environment.InspectExecutable(helperPath, true, ct);
		var helperState = Normalize(helper.State);
		if (helperState == SigningReadinessState.Configured)
		{
			// 0x8664 is the PE machine value for x64. Without an expected digest, a valid x64
			// helper is reported as NotChecked; with one, the hex text is compared
			// case-insensitively.
			if (helper.Machine != 0x8664)
				helperState = SigningReadinessState.Invalid;
			else if (options.ExpectedHelperSha256 == null)
				helperState = SigningReadinessState.NotChecked;
			else if (!IsDigest(helper.Sha256) || !string.Equals(helper.Sha256, options.ExpectedHelperSha256, StringComparison.OrdinalIgnoreCase))
				helperState = SigningReadinessState.Invalid;
		}
		checks.Add(Check("bundled-helper", helperState, helperState == SigningReadinessState.Configured ? "bundle-path-and-approved-digest-match-not-authenticode" : "helper-bundle-digest-not-verified"));
		// Uses the raw helper.State rather than helperState, so the version can read Configured
		// even when the digest check failed or was skipped. Both a null observed version and a
		// null expected version give NotChecked.
		var versionState = helper.State == SigningReadinessState.Configured
			? helper.Version == null || options.ExpectedHelperFileVersion == null ? SigningReadinessState.NotChecked
				: IsFileVersion(helper.Version) && helper.Version == options.ExpectedHelperFileVersion ? SigningReadinessState.Configured : SigningReadinessState.Invalid
			: Normalize(helper.State);
		checks.Add(Check("helper-version", versionState, versionState == SigningReadinessState.Configured ? "file-version-matches-not-runtime-handshake" : "helper-file-version-not-verified"));

		ct.ThrowIfCancellationRequested();
		var identityRead = environment.ReadSmallFile(manifestPath, ct);
		checks.Add(Check("extension-identity", Normalize(identityRead.State) == SigningReadinessState.Configured
			? ValidateExtensionManifest(identityRead.Bytes) : Normalize(identityRead.State),
			"bundled-key-must-match-fixed-extension-id"));

		ct.ThrowIfCancellationRequested();
		var registrationRead = environment.ReadUserNativeHostRegistration(ct);
		var hostState = Normalize(registrationRead.State);
		if (hostState == SigningReadinessState.Configured)
		{
			// The registered manifest must sit exactly at LocalApplicationData plus the fixed
			// native-messaging folder and file name, compared case-insensitively. Only then is it
			// read and checked against the helper path.
			if (!TryCanonicalLocalPath(environment.LocalApplicationData, out var appData) ||
				!TryCanonicalLocalPath(registrationRead.ManifestPath, out var hostPath) ||
				!SamePath(hostPath, appData + @"\AccioGestBrowser\native-messaging\" + HostName + ".json"))
				hostState = SigningReadinessState.Invalid;
			else
			{
				var manifest = environment.ReadSmallFile(hostPath, ct);
				hostState = Normalize(manifest.State) == SigningReadinessState.Configured
					? ValidateNativeManifest(manifest.Bytes, helperPath) : Normalize(manifest.State);
			}
		}
		checks.Add(Check("native-host", hostState, hostState == SigningReadinessState.Configured ? "own-hkcu-stdio-host-and-fixed-origin-match" : "own-native-host-not-verified"));

		ct.ThrowIfCancellationRequested();
		// Judges only the policy text supplied in the options; no connection is attempted.
		checks.Add(Check("loopback-policy", ValidateLoopbackPolicy(options.SigningPageContentSecurityPolicy), "enforced-policy-input-only-no-network-test"));
		AddUnverifiedChecks(checks, unsupported: false);

		ct.ThrowIfCancellationRequested();
		var helperVersion = helper.Version;
		// The version text is produced only when all four parts are non-negative.
		// Version.ToString(4) throws when Build or Revision is undefined (-1), and the
		// IsFileVersion check rules that case out.
		var helperVersionText = helperVersion != null && IsFileVersion(helperVersion) ? helperVersion.ToString(4) : null;
		return new SigningReadinessReport(Aggregate(checks.Where(c => RequiredIds.Contains(c.Id)).Select(c => c.State)), checks, helperVersionText);
	}

	public static SigningReadinessState ValidateLoopbackPolicy(string? enforcedContentSecurityPolicy)
	{
		// Null means no policy was supplied (NotChecked). Empty text, text over MaxCspChars, or
		// control characters other than tab give Invalid.
		if (enforcedContentSecurityPolicy == null) return SigningReadinessState.NotChecked;
		if (enforcedContentSecurityPolicy.Length == 0 || enforcedContentSecurityPolicy.Length > MaxCspChars ||
			enforcedContentSecurityPolicy.Any(c => char.IsControl(c) && c != '\t')) return SigningReadinessState.Invalid;
		string[]? connectTokens = null;
		var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var directiveText in enforcedContentSecurityPolicy.Split(';'))
		{
			var tokens = directiveText.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
			if (tokens.Length == 0) continue;
			// A repeated directive name, compared case-insensitively, makes the whole policy
			// Invalid. An example is connect-src given twice.
			if (!names.Add(tokens[0])) return SigningReadinessState.Invalid;
			if (tokens[0].Equals("connect-src", StringComparison.OrdinalIgnoreCase)) connectTokens = tokens[1..];
		}
		if (connectTokens == null) return SigningReadinessState.Missing;
		var sources = new HashSet<string>(connectTokens, StringComparer.Ordinal);
		return connectTokens.Length == 4 && sources.Count == 4 && sources.Contains("'self'") &&
			KnownLoopbackEndpoints.All(sources.Contains) ? SigningReadinessState.Configured : SigningReadinessState.Invalid;
	}

	public static string ExportReport(SigningReadinessReport report)
	{
		ArgumentNullException.ThrowIfNull(report);
		// Boolean flags and the schema number are constants rather than observations, and states
		// are written through StateCode.
		return JsonSerializer.Serialize(new
		{
			schemaVersion = 1,
			type = "signing-readiness",
			overall = StateCode(report.State),
			machineLevel = false,
			packaged = false,
			loopbackLiveAccessTested = false,
			nativeProtocolVersion = NativeProtocolVersion,
			certificatePresent = false,
			helperFileVersion = report.HelperFileVersion,
			checks = report.Checks.Select(c => new { id = c.Id, state = StateCode(c.State), reasonCode = c.ReasonCode }),
			manualChecklist = report.ManualChecklist
		});
	}

	/// <summary>
	/// Example: "C:\Program Files\AutoFirma\AutoFirma.exe" "%1" yields C:\Program
	/// Files\AutoFirma\AutoFirma.exe. A quoted path must be followed directly by a space. An
	/// unquoted command splits at its last space, so an unquoted path may itself contain spaces.
	/// </summary>
	internal static bool TryParseAutoFirmaCommand(string? command, out string executable)
	{
		executable = "";
		if (command is null || command.Length > MaxCommandChars || command.Length == 0 || command.Any(char.IsControl)) return false;
		var trimmed = command.Trim();
		string file;
		string arguments;
		if (trimmed.StartsWith('"'))
		{
			var end = trimmed.IndexOf('"', 1);
			if (end < 0) return false;
			file = trimmed[1..end];
			if (end + 1 >= trimmed.Length || trimmed[end + 1] != ' ') return false;
			arguments = trimmed[(end + 1)..].Trim();
		}
		else
		{
			var space = trimmed.LastIndexOf(' ');
			if (space < 0) return false;
			file = trimmed[..space];
			arguments = trimmed[(space + 1)..].Trim();
		}
		// The arguments must be exactly %1, bare or quoted, and the file part must pass
		// TryCanonicalLocalPath.
		if (arguments != "\"%1\"" && arguments != "%1" || !TryCanonicalLocalPath(file, out executable)) return false;
		var name = executable[(executable.LastIndexOf('\\') + 1)..];
		// Only the two AutoFirma executable names are accepted, in any case. On a mismatch the out
		// value is reset to empty so callers never see a rejected path.
		if (!name.Equals("AutoFirma.exe", StringComparison.OrdinalIgnoreCase) &&
			!name.Equals("afirma.exe", StringComparison.OrdinalIgnoreCase)) { executable = ""; return false; }
		return true;
	}

	internal static bool TryCanonicalLocalPath(string? path, out string canonical)
	{
		canonical = "";
		// Accepts only absolute drive-letter paths such as X:\..., with no forward slash, quote,
		// wildcard, % or redirection characters. "C:\" alone is too short and is rejected.
		if (path is null || path.Length < 4 || path.Length > MaxPathChars || !char.IsAsciiLetter(path[0]) ||
			path[1] != ':' || path[2] != '\\' || path.Any(c => char.IsControl(c) || c is '"' or '/' or '<' or '>' or '|' or '*' or '%' or '?'))
			return false;
		// At most one trailing backslash is dropped. A second one leaves an empty component that
		// the loop rejects.
		var trimmed = path.EndsWith('\\') ? path[..^1] : path;
		var components = trimmed[3..].Split('\\');
		if (components.Length == 0 || components.Length > 64) return false;
		foreach (var component in components)
		{
			// Each component must be 1 to 255 characters long, must not be "." or "..", and must
			// contain no colon. It may not start with a space or end with a space or dot, and at
			// most 64 components are allowed.
			if (component.Length == 0 || component.Length > 255 || component is "." or ".." ||
				component.Contains(':') || component.EndsWith(' ') || component.EndsWith('.') || component.StartsWith(' '))
				return false;
			// Reserved device names are checked on the text before the first dot, so "nul.txt" and
			// "com3.log" are rejected while "COM0" and "COM10" pass.
			var stem = component.Split('.')[0].ToUpperInvariant();
			if (stem is "CON" or "PRN" or "AUX" or "NUL" ||
				(stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '1' and <= '9'))
				return false;
		}
		// Only the drive letter is upper-cased. For example, "c:\Tools\" becomes "C:\Tools", and
		// the rest keeps its case for the case-insensitive SamePath.
		canonical = char.ToUpperInvariant(path[0]) + trimmed[1..];
		return true;
	}

	internal static SigningReadinessState ValidateExtensionManifest(byte[] bytes)
	{
		try
		{
			using var document = ParseManifest(bytes);
			var root = document.RootElement;
			RequireUniqueObject(root);
			// manifest_version must have the raw JSON text 3, so 3.0 or "3" fail. The key must be
			// a JSON string.
			if (!root.TryGetProperty("manifest_version", out var manifestVersion) || manifestVersion.GetRawText() != "3" ||
				!root.TryGetProperty("key", out var key) || key.ValueKind != JsonValueKind.String) return SigningReadinessState.Invalid;
			var base64 = key.GetString()!;
			if (base64.Length > MaxCspChars || base64.Length == 0) return SigningReadinessState.Invalid;
			var der = Convert.FromBase64String(base64);
			if (der.Length > 4096 || der.Length == 0) return SigningReadinessState.Invalid;
			// The ID is the first 16 bytes of the SHA-256 of the decoded key, with each nibble
			// mapped to the letter 'a' plus its value. For example, byte 0x1F becomes "bp", giving
			// 32 letters from a to p.
			var hash = SHA256.HashData(der).Take(16).SelectMany(b => new[] { (char)('a' + (b >> 4)), (char)('a' + (b & 0x0F)) });
			return string.Concat(hash) == ExtensionId ? SigningReadinessState.Configured : SigningReadinessState.Invalid;
		}
		catch (Exception) { return SigningReadinessState.Invalid; }
	}

	internal static SigningReadinessState ValidateNativeManifest(byte[] bytes, string expectedExecutable)
	{
		try
		{
			using var document = ParseManifest(bytes);
			var root = document.RootElement;
			RequireUniqueObject(root);
			foreach (var property in root.EnumerateObject())
			{
				// Any property outside these five names makes the manifest Invalid. A missing
				// name, type, path or allowed_origins throws from GetProperty and is caught as
				// Invalid.
				if (property.Name is not ("name" or "description" or "path" or "type" or "allowed_origins")) return SigningReadinessState.Invalid;
			}
			if (root.GetProperty("name").GetString() != HostName || root.GetProperty("type").GetString() != "stdio" ||
				!TryCanonicalLocalPath(root.GetProperty("path").GetString(), out var actualPath) || !SamePath(actualPath, expectedExecutable))
				return SigningReadinessState.Invalid;
			var origins = root.GetProperty("allowed_origins");
			// allowed_origins must hold exactly one entry, the fixed extension origin with its
			// trailing slash.
			if (origins.ValueKind != JsonValueKind.Array || origins.GetArrayLength() != 1 ||
				origins[0].GetString() != "chrome-extension://" + ExtensionId + "/") return SigningReadinessState.Invalid;
			// description is optional, but when present it must be a string of at most 512
			// characters.
			if (root.TryGetProperty("description", out var description) && (description.ValueKind != JsonValueKind.String || description.GetString()!.Length > 512))
				return SigningReadinessState.Invalid;
			return SigningReadinessState.Configured;
		}
		catch (Exception) { return SigningReadinessState.Invalid; }
	}

	private static JsonDocument ParseManifest(byte[] bytes)
	{
		if (bytes is null || bytes.Length > MaxManifestBytes || bytes.Length == 0) throw new InvalidDataException();
		// Depth is capped at 8, and comments and trailing commas make parsing throw, which the
		// callers map to Invalid.
		return JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8, CommentHandling = JsonCommentHandling.Disallow, AllowTrailingCommas = false });
	}

	private static void RequireUniqueObject(JsonElement root)
	{
		if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException();
		var names = new HashSet<string>(StringComparer.Ordinal);
		// Duplicate keys are rejected ordinally, so no lookup ever has to choose between two
		// values for the same name.
		foreach (var property in root.EnumerateObject()) if (!names.Add(property.Name)) throw new InvalidDataException();
	}

	private static bool SamePath(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// Exactly 64 hex characters in either case; null fails.
	/// </summary>
	private static bool IsDigest(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
	/// <summary>
	/// A Version built with two or three parts reports -1 for the missing parts, so this requires
	/// all four parts.
	/// </summary>
	private static bool IsFileVersion(Version version) => version.Major >= 0 && version.Minor >= 0 && version.Build >= 0 && version.Revision >= 0;

	/// <summary>
	/// Unsupported, Cancelled and undefined values from the environment become Invalid, so
	/// per-check results from observation can only carry these five states.
	/// </summary>
	private static SigningReadinessState Normalize(SigningReadinessState state) =>
		state is SigningReadinessState.NotChecked or SigningReadinessState.Configured
			or SigningReadinessState.Missing or SigningReadinessState.Invalid or SigningReadinessState.Unavailable
			? state : SigningReadinessState.Invalid;

	private static SigningReadinessCheck Check(string id, SigningReadinessState state, string reason) => new(id, state, reason);

	private static SigningReadinessState Aggregate(IEnumerable<SigningReadinessState> states)
	{
		var values = states.ToArray();
		// Severity order is Invalid, then Unavailable, Missing, NotChecked. For example, six
		// Configured states and one Missing give Missing. Configured needs exactly seven states,
		// all Configured.
		foreach (var worse in new[] { SigningReadinessState.Invalid, SigningReadinessState.Unavailable, SigningReadinessState.Missing, SigningReadinessState.NotChecked })
			if (values.Contains(worse)) return worse;
		return values.Length == RequiredIds.Length && values.All(s => s == SigningReadinessState.Configured)
			? SigningReadinessState.Configured : SigningReadinessState.NotChecked;
	}

	private static SigningReadinessReport Incomplete(SigningReadinessState state, string reason)
	{
		// The report state is the given state itself, not an aggregate, and no helper version is
		// attached.
		var checks = RequiredIds.Select(id => Check(id, state, reason)).ToList();
		AddUnverifiedChecks(checks, state == SigningReadinessState.Unsupported);
		return new SigningReadinessReport(state, checks, null);
	}

	private static void AddUnverifiedChecks(ICollection<SigningReadinessCheck> checks, bool unsupported)
	{
		// The first three extra checks follow the unsupported flag. The last two are NotChecked
		// even on an unsupported platform.
		var state = unsupported ? SigningReadinessState.Unsupported : SigningReadinessState.NotChecked;
		checks.Add(Check("loopback-live-access", state, "not-contacted-tls-firewall-and-listener-unknown"));
		checks.Add(Check("native-live-coordination", state, "helper-not-started-lease-and-admin-policy-unknown"));
		checks.Add(Check("certificate-metadata", state, "separate-local-consent-required-no-store-read"));
		checks.Add(Check("tls-fork-selector", SigningReadinessState.NotChecked, "separate-fork-build-and-windows-acceptance-required"));
		checks.Add(Check("windows-acceptance", SigningReadinessState.NotChecked, "external-acceptance-not-proven"));
	}

	/// <summary>
	/// Unknown enum values export as "invalid", so JSON consumers see only these seven codes.
	/// </summary>
	private static string StateCode(SigningReadinessState state) => state switch
	{
		SigningReadinessState.NotChecked => "not-checked",
		SigningReadinessState.Unsupported => "unsupported",
		SigningReadinessState.Configured => "configured",
		SigningReadinessState.Missing => "missing",
		SigningReadinessState.Invalid => "invalid",
		SigningReadinessState.Unavailable => "unavailable",
		SigningReadinessState.Cancelled => "cancelled",
		_ => "invalid"
	};

}
