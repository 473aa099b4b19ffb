using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lorletor.Updates;

/// <summary>Trusted update settings embedded in the build (update-client.json).</summary>
public sealed class UpdateTrust
{
    public string AppId { get; set; } = "";
    public string Channel { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    /// <summary>Base64 DER SubjectPublicKeyInfo of the P-256 release signing key.</summary>
    public string PublicKey { get; set; } = "";

    /// <summary>BaseUrl with a trailing slash, so relative paths resolve under it.</summary>
    public Uri Root => new(BaseUrl.EndsWith("/", StringComparison.Ordinal) ? BaseUrl : BaseUrl + "/");

    /// <summary>The signed release document for a runtime: {Root}{Channel}/{runtime}/release.json.</summary>
    public Uri Feed(string runtime)
    {
        ReleaseProtocol.Machine(runtime);
        return new Uri(Root, Channel + "/" + runtime + "/release.json");
    }

    /// <summary>Throws unless the server is an absolute https address, the names are plain and the key is a P-256 key.</summary>
    public void Validate()
    {
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps) throw new InvalidDataException("The update server must be an absolute https address.");
        // Channel becomes a URL segment, so both names are limited to plain characters.
        const string name = @"^[A-Za-z0-9][A-Za-z0-9._-]*\z";
        if (!Regex.IsMatch(AppId ?? "", name) || !Regex.IsMatch(Channel ?? "", name)) throw new InvalidDataException("The update app id or channel is missing or invalid.");
        ReleaseProtocol.ReadPublicKey(PublicKey);
    }
}

/// <summary>The signed description of one release package.</summary>
public sealed class ReleaseManifest
{
    public string AppId { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Runtime { get; set; } = "";
    public string Version { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public DateTimeOffset PublishedUtc { get; set; }
    public string Notes { get; set; } = "";
    public string PackagePath { get; set; } = "";
}

/// <summary>The published envelope: the manifest's UTF-8 JSON and its signature, both Base64.</summary>
public sealed class SignedRelease
{
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
}

/// <summary>Signing and verification of releases and their packages.</summary>
public static class ReleaseProtocol
{
    // DER SubjectPublicKeyInfo header of an uncompressed P-256 point; X and Y (32 bytes each) follow.
    private static readonly byte[] SpkiPrefix = [0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04];
    private static readonly Dictionary<string, ushort> Machines = new() { ["win-x64"] = 0x8664, ["win-arm64"] = 0xAA64 };

    /// <summary>Parses a dotted numeric version of 2 to 4 parts; missing parts become 0 so "2.0.1" equals "2.0.1.0".</summary>
    public static Version ParseVersion(string value)
    {
        if (!Regex.IsMatch(value ?? "", @"^[0-9]{1,9}(\.[0-9]{1,9}){1,3}\z")) throw new InvalidDataException("Invalid version.");
        int[] parts = [.. value!.Split('.').Select(part => int.Parse(part, CultureInfo.InvariantCulture)), 0, 0];
        return new Version(parts[0], parts[1], parts[2], parts[3]);
    }

    /// <summary>The package's path under the feed root: {runtime}/{version}/{sha256}/app.exe, from checked fields only.</summary>
    public static string PackagePath(ReleaseManifest release)
    {
        Machine(release.Runtime);
        if (!Regex.IsMatch(release.Sha256 ?? "", @"^[0-9A-Fa-f]{64}\z")) throw new InvalidDataException("Invalid package hash.");
        return release.Runtime + "/" + ParseVersion(release.Version) + "/" + release.Sha256!.ToLowerInvariant() + "/app.exe";
    }

    /// <summary>Signs the manifest's JSON with ECDSA P-256/SHA-256 and returns the envelope's UTF-8 JSON.</summary>
    public static byte[] Sign(ReleaseManifest release, ECDsa key)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(release);
        return JsonSerializer.SerializeToUtf8Bytes(new SignedRelease { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)) });
    }

    /// <summary>Checks the envelope's size, signature and fields against the trust and runtime, and returns the manifest.</summary>
    public static ReleaseManifest Verify(byte[] envelope, UpdateTrust trust, string runtime)
    {
        if (envelope.Length > 65536) throw new InvalidDataException("The release document is too large.");
        var signed = JsonSerializer.Deserialize<SignedRelease>(envelope) ?? throw new InvalidDataException("The release document is empty.");
        byte[] payload = Convert.FromBase64String(signed.Payload);
        using (var key = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = ReadPublicKey(trust.PublicKey) }))
            if (!key.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256)) throw new InvalidDataException("The release signature is not valid.");
        var release = JsonSerializer.Deserialize<ReleaseManifest>(payload) ?? throw new InvalidDataException("The release manifest is empty.");
        if (release.AppId != trust.AppId || release.Channel != trust.Channel || release.Runtime != runtime) throw new InvalidDataException("The release is for another app, channel or runtime.");
        // PackagePath also checks the runtime, version and hash.
        if (release.Size <= 0 || release.PackagePath != PackagePath(release)) throw new InvalidDataException("The release size or package path is invalid.");
        return release;
    }

    /// <summary>Checks the whole stream's length and SHA-256 against the manifest.</summary>
    public static void VerifyPackage(Stream stream, ReleaseManifest release)
    {
        if (stream.Length != release.Size) throw new InvalidDataException("The package size does not match the release.");
        stream.Position = 0;
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The package hash does not match the release.");
    }

    /// <summary>Checks that the stream is a PE image for the runtime's machine type.</summary>
    public static void VerifyArchitecture(Stream stream, string runtime)
    {
        ushort machine = Machine(runtime);
        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        stream.Position = 0;
        if (reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("The package is not a Windows executable.");
        stream.Position = 0x3C;
        stream.Position = reader.ReadUInt32();
        if (reader.ReadUInt32() != 0x4550) throw new InvalidDataException("The package is not a Windows executable.");
        if (reader.ReadUInt16() != machine) throw new InvalidDataException("The package is for another architecture.");
    }

    /// <summary>The DER SubjectPublicKeyInfo of a P-256 key, as .NET Core's method of the same name returns.</summary>
    public static byte[] ExportSubjectPublicKeyInfo(this ECDsa key)
    {
        ECPoint q = key.ExportParameters(false).Q;
        if (q.X?.Length != 32 || q.Y?.Length != 32) throw new CryptographicException("Only P-256 keys are supported.");
        return [.. SpkiPrefix, .. q.X, .. q.Y];
    }

    /// <summary>Reads a Base64 P-256 SubjectPublicKeyInfo into its public point.</summary>
    internal static ECPoint ReadPublicKey(string base64)
    {
        byte[] spki = Convert.FromBase64String(base64);
        if (spki.Length != SpkiPrefix.Length + 64 || !spki.Take(SpkiPrefix.Length).SequenceEqual(SpkiPrefix)) throw new InvalidDataException("The update key is not a P-256 public key.");
        return new ECPoint { X = spki.Skip(SpkiPrefix.Length).Take(32).ToArray(), Y = spki.Skip(SpkiPrefix.Length + 32).ToArray() };
    }

    /// <summary>The PE machine type of a supported runtime.</summary>
    internal static ushort Machine(string runtime) => Machines.TryGetValue(runtime ?? "", out ushort machine) ? machine : throw new InvalidDataException("Unknown runtime.");
}
