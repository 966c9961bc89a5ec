/*
 * Tests the signing host: TrustedExtension checks the extension origin and the native-messaging
 * arguments Chromium passes, NativeProtocol reads and writes JSON frames behind a 4-byte
 * little-endian length, and SigningLease coordinates one signing operation between host processes
 * sharing a folder. The lease test walks idle, active and pending, including a restart that must
 * find a pending operation still recorded.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using CalnoDex.BrowserCore;
using CalnoDex.SigningHost;

namespace CalnoDex.Tests;

public class SigningHostTests
{
    private static readonly string Origin = $"chrome-extension://{TrustedExtension.ReadBundledId()}/";

    [Fact]
    public void BundledKeyGivesTheIdThatLaunchReadinessAndPolicyUse()
    {
        // The id read from the bundled key must equal the constants used by launch, readiness and
        // extension governance.
        var id = TrustedExtension.ReadBundledId();
        Assert.Equal(ExtensionLaunchContract.ExtensionId, id);
        Assert.Equal(SigningReadiness.ExtensionId, id);
        Assert.Equal(ExtensionGovernance.IntegratedExtensionId, id);
        Assert.StartsWith($"chrome-extension://{id}/", ExtensionLaunchContract.NewTabUrl);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(true, "--parent-window=123456")]
    [InlineData(false, "--parent-window=")]
    [InlineData(false, "--parent-window=12a")]
    [InlineData(false, "--parent-window=1", "extra")]
    [InlineData(false, "--other=1")]
    public void ArgumentsFromChromiumAreAcceptedOnlyForTheBundledOrigin(bool valid, params string[] rest)
    {
        // Only the bundled origin followed by nothing or by a single all-digit --parent-window
        // value is accepted; a different origin is refused with the same trailing arguments.
        Assert.Equal(valid, TrustedExtension.ValidArguments([Origin, .. rest], TrustedExtension.ReadBundledId()));
        Assert.False(TrustedExtension.ValidArguments(["chrome-extension://aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa/", .. rest], TrustedExtension.ReadBundledId()));
    }

    [Fact]
    public void AFrameIsReadParsedAndAnswered()
    {
        using var folder = new TestFolder();
        using var lease = new SigningLease(folder.Path);
        var requestId = Guid.NewGuid();
        using var input = new MemoryStream(Frame($$"""{"v":1,"requestId":"{{requestId}}","method":"status"}"""));
        var request = NativeProtocol.Parse(NativeProtocol.ReadFrame(input)!);
        // After the single frame the end of the stream reads as null, not as an exception.
        Assert.Null(NativeProtocol.ReadFrame(input));
        using var output = new MemoryStream();
        NativeProtocol.WriteResponse(output, request.RequestId, lease.Status());
        var bytes = output.ToArray();
        // The header holds the payload length, excluding its own 4 bytes.
        Assert.Equal(bytes.Length - 4, BinaryPrimitives.ReadInt32LittleEndian(bytes));
        using var answer = JsonDocument.Parse(bytes.AsMemory(4));
        Assert.Equal(requestId, answer.RootElement.GetProperty("requestId").GetGuid());
        Assert.True(answer.RootElement.GetProperty("ok").GetBoolean());
        // A fresh lease on an empty folder reports idle.
        Assert.Equal("idle", answer.RootElement.GetProperty("state").GetString());
    }

    /// <summary>
    /// Refused: version 2, an unknown property, a repeated property, operationId on status, acquire
    /// without operationId, an all-zero request id, a sign request with only an operationId, and a
    /// JSON array instead of an object.
    /// </summary>
    [Theory]
    [InlineData("""{"v":2,"requestId":"11111111-1111-1111-1111-111111111111","method":"status"}""")]
    [InlineData("""{"v":1,"requestId":"11111111-1111-1111-1111-111111111111","method":"status","extra":1}""")]
    [InlineData("""{"v":1,"requestId":"11111111-1111-1111-1111-111111111111","method":"status","method":"status"}""")]
    [InlineData("""{"v":1,"requestId":"11111111-1111-1111-1111-111111111111","method":"status","operationId":"22222222-2222-2222-2222-222222222222"}""")]
    [InlineData("""{"v":1,"requestId":"11111111-1111-1111-1111-111111111111","method":"acquire"}""")]
    [InlineData("""{"v":1,"requestId":"00000000-0000-0000-0000-000000000000","method":"status"}""")]
    [InlineData("""{"v":1,"requestId":"11111111-1111-1111-1111-111111111111","method":"sign","operationId":"22222222-2222-2222-2222-222222222222"}""")]
    [InlineData("""[1]""")]
    public void MalformedRequestsAreRefused(string json) =>
        Assert.ThrowsAny<Exception>(() => NativeProtocol.Parse(Encoding.UTF8.GetBytes(json)));

    [Theory]
    [InlineData(0u)]
    [InlineData(NativeProtocol.MaxMessageBytes + 1u)]
    public void FramesOutOfBoundsAreRefused(uint length)
    {
        // Lengths of 0 and MaxMessageBytes + 1 are both refused from the header alone, with no
        // payload following.
        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, length);
        Assert.Throws<InvalidDataException>(() => NativeProtocol.ReadFrame(new MemoryStream(header)));
    }

    [Fact]
    public void LeaseLifecycleCoordinatesOperationsAcrossHosts()
    {
        using var folder = new TestFolder();
        Guid first = Guid.NewGuid(), second = Guid.NewGuid();
        // Two leases on one folder share state: once one holds first the other sees busy, and only
        // the owning id can release.
        using (var lease = new SigningLease(folder.Path))
        using (var other = new SigningLease(folder.Path))
        {
            Assert.Equal(new LeaseResult(true, "active", first), lease.Acquire(first));
            Assert.Equal("active", lease.Status().State);
            Assert.Equal("busy", other.Acquire(second).Error);
            Assert.Equal("busy", other.Status().State);
            Assert.Equal("not_owner", lease.Release(second).Error);
            Assert.Equal(new LeaseResult(true, "idle"), lease.Release(first));
            Assert.Equal(new LeaseResult(true, "active", second), other.Acquire(second));
            // MarkUncertain moves the operation to pending, where release is refused and only
            // Recover clears it; a callback returning false keeps it pending with
            // recovery_cancelled.
            Assert.Equal(new LeaseResult(true, "pending", second), other.MarkUncertain(second));
            Assert.Equal("pending", other.Release(second).Error);
            Assert.Equal(new LeaseResult(false, "pending", second, "recovery_cancelled"), other.Recover(second, () => false));
            Assert.Equal(new LeaseResult(true, "idle"), other.Recover(second, () => true));
            Assert.Equal(new LeaseResult(true, "active", first), other.Acquire(first));
            // first is left pending before both leases are disposed, so the restart below has a
            // recorded operation to find.
            other.MarkUncertain(first);
        }
        // A new lease on the same folder reads the pending operation back: acquire is refused,
        // only the owning id can recover, and a confirmed recovery returns it to idle.
        using var restarted = new SigningLease(folder.Path);
        Assert.Equal(new LeaseResult(true, "pending", first), restarted.Status());
        Assert.Equal(new LeaseResult(false, "pending", first, "pending"), restarted.Acquire(second));
        Assert.Equal("not_owner", restarted.Recover(second, () => true).Error);
        Assert.Equal(new LeaseResult(false, "pending", first, "recovery_cancelled"), restarted.Recover(first, () => false));
        Assert.Equal(new LeaseResult(true, "idle"), restarted.Recover(first, () => true));
        Assert.Equal(new LeaseResult(true, "idle"), restarted.Status());
    }

    /// <summary>
    /// Prefixes the UTF-8 JSON with its byte length as a little-endian Int32, the framing ReadFrame
    /// expects.
    /// </summary>
    private static byte[] Frame(string json)
    {
        var payload = Encoding.UTF8.GetBytes(json);
        var frame = new byte[payload.Length + 4];
        BinaryPrimitives.WriteInt32LittleEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        return frame;
    }
}
