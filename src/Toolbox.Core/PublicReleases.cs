/*
 * Fetches a JSON list of releases from the feed named in TOOLBOX_RELEASE_FEED. It picks the
 * highest-versioned entry for the platform and returns it only when it is newer than
 * HostVersion.Current; otherwise it returns null.
 */
using System.Text.Json;

namespace Toolbox.Core;

/// <summary>Looks up the newest public release for a platform in the feed named by TOOLBOX_RELEASE_FEED.</summary>
public static class PublicReleases
{
    public static async Task<UpdateRelease?> Check(string platform)
    {
        string feed = Environment.GetEnvironmentVariable("TOOLBOX_RELEASE_FEED") is { Length: > 0 } setting
            ? setting : throw new InvalidOperationException("The release feed is not set (TOOLBOX_RELEASE_FEED).");
        using var client = new HttpClient();
        var releases = JsonSerializer.Deserialize<UpdateRelease[]>(await client.GetStringAsync(feed), LocalJson.Options) ?? [];
        var newest = releases.Where(release => release.Platform == platform)
            .MaxBy(release => Version.Parse(release.Version));
        if (newest is null) return null;
        // The installer URL must pass the HTTPS checks even when the release turns out not to be
        // newer.
        UpdateVerifier.SecureUri(newest.Installer);
        return Version.Parse(newest.Version) > HostVersion.Current ? newest : null;
    }
}
