using System.Globalization;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public static partial class TextTools
{
    public static IReadOnlyList<ActionItem> ExtractActions(string text)
    {
        var items = new List<ActionItem>();
        foreach (var raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var explicitAction = ExplicitAction().Match(raw);
            if (!explicitAction.Success) continue;
            var normalized = explicitAction.Groups["action"].Value.Trim();
            if (normalized.Length == 0) continue;
            var ownerMatch = ExplicitOwner().Match(normalized);
            var owner = ownerMatch?.Success == true ? ownerMatch.Groups["owner"].Value : null;
            var dueMatch = ExplicitDate().Match(normalized);
            var due = dueMatch?.Success == true
                && DateOnly.TryParseExact(dueMatch.Groups["date"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date) ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            items.Add(new(normalized, raw, owner, due));
        }
        return items;
    }

    public static bool HasSupportedEvidence(string source, ActionItem item)
        => !string.IsNullOrWhiteSpace(item.Evidence) && source.Contains(item.Evidence, StringComparison.Ordinal);

    public static string Clean(string text)
        => string.Join('\n', text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            .Split('\n').Select(line => HorizontalWhitespace().Replace(line.Trim(), " ")));

    [GeneratedRegex(@"^(?:(?:[-*]\s*)?\[\s\]|(?:[-*]\s*)?(?:todo|action(?: item)?)\s*:)\s*(?<action>.+)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ExplicitAction();

    [GeneratedRegex(@"(?:^|\s)owner\s*=\s*(?<owner>\p{L}[\p{L}\p{M}'-]*(?: \p{L}[\p{L}\p{M}'-]*)?)(?=\s+due=|\s*[;,]|\s*$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ExplicitOwner();

    [GeneratedRegex(@"(?:^|\s)due\s*=\s*(?<date>\d{4}-\d{2}-\d{2})(?=\s|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ExplicitDate();

    [GeneratedRegex(@"[^\S\r\n]+")] private static partial Regex HorizontalWhitespace();
}

public sealed record UpdateChannel(string Channel, string Feed, string VerificationKey,
    string[] ArtifactHosts, string[] PublisherCertificateHashes);

public sealed record UpdateRelease(string Version, string Channel, string Platform, string Installer,
    long Bytes, string Sha256, string Notes);

public sealed class UpdateVerifier(UpdateChannel channel)
{
    public const long MaximumInstallerBytes = 500L * 1024 * 1024;

    public static Uri SecureUri(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.IsDefaultPort && uri.UserInfo.Length == 0 && uri.Fragment.Length == 0
                ? uri : throw new InvalidDataException("Updates require an HTTPS URL on the default port.");

    public UpdateRelease Verify(SignedPackage metadata, Version installed, Version? highestVerified)
    {
        if (metadata.Payload is null || metadata.Signature is null || metadata.Payload.Length > 65_536
            || metadata.Signature.Length > 1_024) throw new InvalidDataException("Update metadata is malformed.");
        var payload = Convert.FromBase64String(metadata.Payload);
        var signature = Convert.FromBase64String(metadata.Signature);
        using var key = System.Security.Cryptography.RSA.Create();
        key.ImportFromPem(channel.VerificationKey);
        if (!key.VerifyData(payload, signature, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1))
            throw new InvalidDataException("Update metadata signature is invalid.");
        var release = System.Text.Json.JsonSerializer.Deserialize<UpdateRelease>(payload, LocalJson.Options);
        if (release is null || release.Platform != "win-x64" || release.Channel != channel.Channel
            || release.Bytes is <= 0 or > MaximumInstallerBytes || !Version.TryParse(release.Version, out var version)
            || release.Sha256?.Length != 64 || !release.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("Update metadata does not match this channel and platform.");
        var installer = SecureUri(release.Installer);
        if (!channel.ArtifactHosts.Contains(installer.IdnHost, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Update installer host is not approved.");
        if (version <= installed || highestVerified is not null && version < highestVerified)
            throw new InvalidDataException("Update version is stale.");
        return release;
    }

    public static async Task<bool> MatchesInstaller(string path, UpdateRelease release, CancellationToken token)
    {
        using var stream = File.OpenRead(path);
        return stream.Length == release.Bytes && Convert.ToHexString(await System.Security.Cryptography.SHA256
            .HashDataAsync(stream, token)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
