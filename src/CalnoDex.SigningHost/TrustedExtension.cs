/*
 * Identifies the only extension allowed to start the host and checks the launch arguments it
 * passes. The extension id is computed from the public key in the manifest embedded in the
 * assembly. ValidArguments then matches the caller origin against that id.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CalnoDex.SigningHost;

public static class TrustedExtension
{
    public const string HostName = "eu.calnodex.browser.signing";

    public static string ComputeId(string publicKeyBase64)
    {
        // Takes the first 16 bytes of the SHA-256 digest of the decoded key and maps each 4-bit
        // half to a letter from 'a' to 'p'. For example, byte 0x3F becomes "dp".
        byte[] digest = SHA256.HashData(Convert.FromBase64String(publicKeyBase64));
        Span<char> id = stackalloc char[32];
        for (int index = 0; index < 16; index++)
        {
            id[index * 2] = (char)('a' + (digest[index] >> 4));
            id[index * 2 + 1] = (char)('a' + (digest[index] & 0x0F));
        }
        return new string(id);
    }

    public static string ReadBundledId()
    {
        using Stream stream = typeof(TrustedExtension).Assembly
            .GetManifestResourceStream("CalnoDex.ExtensionManifest.json") ?? throw new InvalidDataException();
        using JsonDocument document = JsonDocument.Parse(stream);
        JsonElement key = document.RootElement.GetProperty("key");
        return ComputeId(key.GetString() ?? throw new InvalidDataException());
    }

    public static bool ValidArguments(string[] args, string extensionId)
    {
        // Accepts one argument, the caller origin, or two arguments when a parent window handle
        // follows.
        if (args.Length is < 1 or > 2) return false;
        if (args[0] != $"chrome-extension://{extensionId}/") return false;
        if (args.Length == 1) return true;
        if (!args[1].StartsWith("--parent-window=", StringComparison.Ordinal)) return false;
        string raw = args[1]["--parent-window=".Length..];
        // The handle must be 1 to 20 ASCII digits that fit in a ulong. For example,
        // "--parent-window=0" is accepted, and a 20-digit value above ulong.MaxValue is rejected.
        return raw.Length is > 0 and <= 20 && raw.All(c => c is >= '0' and <= '9') &&
               ulong.TryParse(raw, out _);
    }
}
