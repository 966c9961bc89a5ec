/*
 * Tests signing readiness: SigningReadiness.ProbeAsync inspects a machine through
 * ISigningReadinessEnvironment and reports an overall state plus per-check states. Machine answers
 * as a consistent 64-bit Windows setup whose helper, native host manifest, registry entry and
 * protocol handler agree with the options, and each test changes one field. The last test feeds
 * raw bytes to the PE header reader.
 */
using System.Text;
using CalnoDex.BrowserCore;

namespace CalnoDex.Tests;

public sealed class SigningReadinessTests
{
    private const string Bundle = @"C:\CalnoDex", AppData = @"C:\Users\ana\AppData\Local", HelperSha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string Helper = Bundle + @"\signing-host\CalnoDex.SigningHost.exe", NativeManifest = AppData + @"\AccioGestBrowser\native-messaging\eu.calnodex.browser.signing.json";
    private const string Csp = "default-src 'self'; connect-src 'self' wss://127.0.0.1:63117 wss://127.0.0.1:63118 wss://127.0.0.1:63119";

    private sealed class Machine : ISigningReadinessEnvironment
    {
        /// <summary>
        /// 0x8664 is the PE machine value for x64; the helper machine, host path and protocol
        /// command are fields so tests can change them.
        /// </summary>
        public ushort HelperMachine = 0x8664; public string HostPath = Helper, AfirmaCommand = "\"C:\\Program Files\\AutoFirma\\AutoFirma.exe\" \"%1\"";
        public bool IsWindows => true;
        public bool Is64BitOperatingSystem => true;
        public string LocalApplicationData => AppData;
        public AutoFirmaProtocolStatus ProbeAutoFirmaMarker() => AutoFirmaProtocolStatus.Registered;
        public ProtocolRegistration ReadEffectiveAutoFirmaProtocol(CancellationToken ct) =>
            new(SigningReadinessState.Configured, true, AfirmaCommand);
        /// <summary>
        /// Only the protocol handler's executable and the bundled helper exist; every other path
        /// reads as Missing.
        /// </summary>
        public ExecutableObservation InspectExecutable(string path, bool readVersionAndHash, CancellationToken ct) => path switch
        {
            @"C:\Program Files\AutoFirma\AutoFirma.exe" => new(SigningReadinessState.Configured, 0x8664),
            Helper => new(SigningReadinessState.Configured, HelperMachine, new Version(1, 2, 3, 4), HelperSha),
            _ => new(SigningReadinessState.Missing)
        };
        /// <summary>
        /// The extension manifest is the copy beside the test binaries, and the native manifest
        /// names HostPath and allows only the bundled extension's origin.
        /// </summary>
        public SmallFileObservation ReadSmallFile(string path, CancellationToken ct) => path switch
        {
            Bundle + @"\extension\manifest.json" => new(SigningReadinessState.Configured, File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "extension", "manifest.json"))),
            NativeManifest => new(SigningReadinessState.Configured, Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new
            {
                name = SigningReadiness.HostName, description = "CalnoDex", path = HostPath, type = "stdio",
                allowed_origins = new[] { $"chrome-extension://{SigningReadiness.ExtensionId}/" }
            }))),
            _ => new(SigningReadinessState.Missing)
        };
        public RegistryPathObservation ReadUserNativeHostRegistration(CancellationToken ct) => new(SigningReadinessState.Configured, NativeManifest);
    }

    private static Task<SigningReadinessReport> Probe(Machine machine, bool consent = true) =>
        SigningReadiness.ProbeAsync(new SigningReadinessOptions(Bundle, consent, HelperSha, new Version(1, 2, 3, 4), Csp), machine);

    [Theory]
    [InlineData("\"C:\\Program Files\\AutoFirma\\AutoFirma.exe\" \"%1\"")]
    [InlineData("C:\\Program Files\\AutoFirma\\AutoFirma.exe \"%1\"")] // unquoted, as the AutoFirma installer writes it
    public async Task A_consistent_machine_is_configured(string afirmaCommand)
    {
        var report = await Probe(new Machine { AfirmaCommand = afirmaCommand });
        Assert.Equal(SigningReadinessState.Configured, report.State);
        Assert.Equal("1.2.3.4", report.HelperFileVersion);
        // The first seven checks must each be Configured, not just the overall state.
        Assert.All(report.Checks.Take(7), c => Assert.Equal(SigningReadinessState.Configured, c.State));
    }

    [Theory]
    [InlineData("no-consent", "native-host", SigningReadinessState.NotChecked, SigningReadinessState.NotChecked)]
    [InlineData("other-host-path", "native-host", SigningReadinessState.Invalid, SigningReadinessState.Invalid)]
    [InlineData("arm64-helper", "bundled-helper", SigningReadinessState.Invalid, SigningReadinessState.Invalid)]
    public async Task A_missing_consent_or_a_mismatch_is_not_configured(string defect, string check, SigningReadinessState expected, SigningReadinessState overall)
    {
        var machine = new Machine();
        // A host manifest pointing elsewhere or an ARM64 helper (0xAA64) makes that check and the
        // overall state Invalid, while missing consent leaves the native-host check and the
        // overall state NotChecked.
        if (defect == "other-host-path") machine.HostPath = @"C:\Other\CalnoDex.SigningHost.exe";
        if (defect == "arm64-helper") machine.HelperMachine = 0xAA64;
        var report = await Probe(machine, defect != "no-consent");
        Assert.Equal(overall, report.State);
        Assert.Equal(expected, report.Checks.Single(c => c.Id == check).State);
    }

    [Fact]
    public void Only_a_well_formed_PE_header_yields_a_machine()
    {
        // A complete x64 test image yields machine 0x8664.
        Assert.True(WindowsSigningReadinessEnvironment.TryReadExecutableHeader(new MemoryStream(TestBundle.WindowsX64Executable()), out var machine));
        Assert.Equal(0x8664, machine);
        // Sets the e_lfanew field at 0x3C to 0x1000, past the end of the small image.
        var lfanewOutside = TestBundle.WindowsX64Executable(); BitConverter.GetBytes(0x1000).CopyTo(lfanewOutside, 0x3C);
        var noSignature = TestBundle.WindowsX64Executable(); noSignature[0x41] = (byte)'X';
        // Empty input, a bare MZ, 300 zero bytes, the out-of-range offset, the broken signature
        // and an image cut to 0x44 bytes must all return false.
        byte[][] inputs = [[], "MZ"u8.ToArray(), new byte[300], lfanewOutside, noSignature, TestBundle.WindowsX64Executable()[..0x44]];
        foreach (var garbage in inputs)
            Assert.False(WindowsSigningReadinessEnvironment.TryReadExecutableHeader(new MemoryStream(garbage), out _));
    }
}
