/*
 * Checks signed update metadata against one channel's settings, and later checks a downloaded
 * installer against it. Verify checks an RSA signature over the raw payload before parsing it. It
 * then requires a matching platform and channel, a bounded size, a hexadecimal SHA-256, an
 * approved HTTPS host and a version above the installed one. MatchesInstaller compares a file's
 * length and hash with the release that Verify returned.
 */
namespace Toolbox.Core;

public sealed record UpdateChannel(string Channel, string Feed, string VerificationKey,
    string[] ArtifactHosts, string[] PublisherCertificateHashes);

public sealed record UpdateRelease(string Version, string Channel, string Platform, string Installer,
    long Bytes, string Sha256, string Notes);

public sealed class UpdateVerifier(UpdateChannel channel)
{
    /// <summary>
    /// 500 MiB cap; releases declaring zero, negative or larger sizes are refused.
    /// </summary>
    public const long MaximumInstallerBytes = 500L * 1024 * 1024;

    /// <summary>
    /// Refuses relative, non-HTTPS and non-default-port URLs, and any URL with user info or a
    /// fragment.
    /// </summary>
    public static Uri SecureUri(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
                ? uri : throw new InvalidDataException("Updates require an HTTPS URL on the default port.");

    public UpdateRelease Verify(SignedPackage metadata, Version installed, Version? highestVerified)
    {
        // Lengths are capped before base64 decoding, so oversized input is refused before any work
        // on it.
        if (metadata.Payload is null || metadata.Signature is null || metadata.Payload.Length > 65_536
            || metadata.Signature.Length > 1_024) throw new InvalidDataException("Update metadata is malformed.");
        var payload = Convert.FromBase64String(metadata.Payload);
        var signature = Convert.FromBase64String(metadata.Signature);
        using var key = System.Security.Cryptography.RSA.Create();
        key.ImportFromPem(channel.VerificationKey);
        if (!key.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Update metadata signature is invalid.");
        // Parsing happens only after the signature matches the exact payload bytes.
        var release = System.Text.Json.JsonSerializer.Deserialize<UpdateRelease>(payload, LocalJson.Options);
        if (release is null || release.Platform != "win-x64" || release.Channel != channel.Channel
            || release.Bytes is <= 0 or > MaximumInstallerBytes || !Version.TryParse(release.Version, out var version)
            || release.Sha256?.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Update metadata does not match this channel and platform.");
        var installer = SecureUri(release.Installer);
        if (!channel.ArtifactHosts.Contains(installer.IdnHost, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Update installer host is not approved.");
        // A version equal to the installed one is stale, while one equal to highestVerified
        // passes. With 1.0.0 installed and 1.2.0 verified before, 1.2.0 passes and 1.1.0 is
        // refused.
        if (version <= installed || highestVerified is not null && version < highestVerified)
            throw new InvalidDataException("Update version is stale.");
        return release;
    }

    public static async Task<bool> MatchesInstaller(string path, UpdateRelease release, CancellationToken token)
    {
        using var stream = File.OpenRead(path);
        // The length check short-circuits, so the file is hashed only when its size matches; hex
        // case is ignored.
        return stream.Length == release.Bytes && Convert.ToHexString(await System.Security.Cryptography.SHA256
            .HashDataAsync(stream, token)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
