/*
 * Checks the release rules of ReleaseProtocol and UpdateTrust that need no signature verification.
 * These are version parsing, the manifest size bound, package size and SHA-256, the PE machine
 * field, the trust settings and the package path. X64Package builds a minimal x64 executable
 * header, and Manifest describes that byte array with its real length and hash. Each test then
 * changes one field and expects InvalidDataException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Lorletor.Updates;

namespace SmartUpdater.Tests;

/// <summary>The release rules that run without ECDSA (Mono has none).</summary>
public class ReleaseProtocolTests
{
    // A real P-256 SubjectPublicKeyInfo; Validate only checks its bytes.
    private const string Key = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKBFFV1xwJ3lHn8QhwFZSIAUo+0jqkoNR584opQYMbow3qtnXPFfImYjnUfPLIWwBHbj4xYlz+OfatjptTBthyA==";

    private static byte[] X64Package()
    {
        // A 1 KiB buffer holding just the header bytes: "MZ" at the start, and the PE header
        // offset at 0x3c pointing to 0x80. "PE" sits there, and the machine field 0x8664 is stored
        // little-endian at 0x84.
        byte[] package = new byte[1024]; package[0] = (byte)'M'; package[1] = (byte)'Z'; package[0x3c] = 0x80;
        package[0x80] = (byte)'P'; package[0x81] = (byte)'E'; package[0x84] = 0x64; package[0x85] = 0x86;
        return package;
    }

    private static ReleaseManifest Manifest(byte[] package) => new() { AppId = "app", Channel = "stable", Runtime = "win-x64", Version = "2.0.1", Sha256 = Convert.ToHexString(SHA256.HashData(package)), Size = package.Length };

    [Fact]
    public void ParseVersionAcceptsOnlyPlainDottedNumbers()
    {
        Assert.Equal(new Version(2, 0, 1, 0), ReleaseProtocol.ParseVersion("2.0.1"));
        Assert.Equal(ReleaseProtocol.ParseVersion("2.0"), ReleaseProtocol.ParseVersion("2.0.0.0"));
        // Refused: a path suffix, a trailing newline, a fifth part, and a part too large for an
        // int.
        foreach (string bad in new[] { "2.0.1/../bad", "2.0.1\n", "1.2.3.4.5", "2.0.99999999999" })
            Assert.Throws<InvalidDataException>(() => ReleaseProtocol.ParseVersion(bad));
    }

    [Fact]
    public void VerifyRefusesMoreThan64KiBBeforeParsing()
    {
        var trust = new UpdateTrust { AppId = "app", Channel = "stable", BaseUrl = "https://example.invalid/", PublicKey = Key };
        // 65537 bytes is one byte over the 64 KiB bound.
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.Verify(new byte[65537], trust, "win-x64"));
        // 64 KiB exactly passes the bound and fails later, in the JSON parser.
        Assert.ThrowsAny<JsonException>(() => ReleaseProtocol.Verify(new byte[65536], trust, "win-x64"));
    }

    [Fact]
    public void VerifyPackageChecksSizeAndHash()
    {
        byte[] package = X64Package();
        var release = Manifest(package);
        // Starting at position 100 still passes, so the check covers the whole stream and not just
        // what follows the current position.
        using var stream = new MemoryStream(package) { Position = 100 };
        ReleaseProtocol.VerifyPackage(stream, release);
        // The same stream is refused once Size is one byte off.
        release.Size++;
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.VerifyPackage(stream, release));
        // Size is restored but one bit of the content is flipped, so only the hash can catch it.
        release.Size--; package[500] ^= 1;
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.VerifyPackage(new MemoryStream(package), release));
    }

    [Fact]
    public void VerifyArchitectureReadsThePeMachine()
    {
        using var stream = new MemoryStream(X64Package());
        ReleaseProtocol.VerifyArchitecture(stream, "win-x64");
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.VerifyArchitecture(stream, "win-arm64"));
        // A non-Windows runtime is refused even though the machine field is x64.
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.VerifyArchitecture(stream, "linux-x64"));
        // A buffer without the "MZ" signature is not taken as an executable.
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.VerifyArchitecture(new MemoryStream(new byte[1024]), "win-x64"));
        // Cut just after the "PE" bytes, the machine field cannot be read, and a stream error
        // comes out.
        Assert.ThrowsAny<IOException>(() => ReleaseProtocol.VerifyArchitecture(new MemoryStream(X64Package().Take(0x82).ToArray()), "win-x64"));
    }

    [Fact]
    public void ValidateAcceptsHttpsWithAP256Key()
    {
        var trust = new UpdateTrust { AppId = "app", Channel = "stable", BaseUrl = "https://example.invalid/updates", PublicKey = Key };
        trust.Validate();
        // The feed URL is base, channel, runtime and release.json; the base has no trailing slash
        // here, and one slash is inserted.
        Assert.Equal("https://example.invalid/updates/stable/win-x64/release.json", trust.Feed("win-x64").ToString());
    }

    /// <summary>
    /// Plain http, a relative URL, and an empty app id, channel or key are each refused.
    /// </summary>
    [Theory]
    [InlineData("http://example.invalid/updates/", "app", "stable", Key)]
    [InlineData("updates/", "app", "stable", Key)]
    [InlineData("https://example.invalid/", "", "stable", Key)]
    [InlineData("https://example.invalid/", "app", "", Key)]
    [InlineData("https://example.invalid/", "app", "stable", "")]
    public void ValidateRefusesUnsafeSettings(string baseUrl, string appId, string channel, string key) =>
        Assert.Throws<InvalidDataException>(() => new UpdateTrust { AppId = appId, Channel = channel, BaseUrl = baseUrl, PublicKey = key }.Validate());

    [Fact]
    public void PackagePathIsBuiltFromCheckedFields()
    {
        var release = Manifest(X64Package());
        // The path is runtime, four-part version, lowercase hash and app.exe, each taken from a
        // checked field.
        Assert.Equal("win-x64/2.0.1.0/" + release.Sha256.ToLowerInvariant() + "/app.exe", ReleaseProtocol.PackagePath(release));
        release.Version = "2.0.1/../../bad";
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.PackagePath(release));
        release.Version = "2.0.1"; release.Runtime = "../win-x64";
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.PackagePath(release));
        // Swapping the hash's first three characters for "../" keeps its length but breaks its hex
        // form.
        release.Runtime = "win-x64"; release.Sha256 = "../" + release.Sha256.Substring(3);
        Assert.Throws<InvalidDataException>(() => ReleaseProtocol.PackagePath(release));
    }
}
