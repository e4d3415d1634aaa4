/*
 * Tests the bridge's check-public-release command against a release feed served over local HTTP,
 * whose address reaches the bridge through TOOLBOX_RELEASE_FEED. Check serializes the given
 * releases with LocalJson.Options and serves them. It then runs the bridge once in a fresh data
 * directory and returns its result, or its error text when ok is false.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Toolbox.Core;
using Xunit;
using static Toolbox.Tests.Tools;

namespace Toolbox.Tests;

public class ReleaseTests
{
    /// <summary>
    /// Arm64 gives osx-arm64 and any other architecture gives osx-x64; Other is always the opposite
    /// name, so a feed can hold a release the bridge must skip.
    /// </summary>
    private static readonly string Platform = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
    private static readonly string Other = Platform == "osx-x64" ? "osx-arm64" : "osx-x64";

    private static JsonElement Check(bool ok, params UpdateRelease[] feed)
    {
        var (url, server) = Serve(JsonSerializer.SerializeToUtf8Bytes(feed, LocalJson.Options));
        // The server is disposed only after the bridge process has exited, so the feed stays
        // reachable for the whole run.
        using (server) return Bridge(TempDir(), new { command = "check-public-release" }, ok, new Dictionary<string, string?> { ["TOOLBOX_RELEASE_FEED"] = url });
    }

    private static UpdateRelease Release(string version, string platform, string installer = "https://downloads.example.com/toolbox.pkg")
        => new(version, "stable", platform, installer, 100, new string('a', 64), "Notes");

    [Fact]
    public void NewestReleaseForThisPlatformIsReturned()
    {
        // 9.0.0 is the highest version but belongs to Other, and 0.9.0 comes after 1.6.0 in the
        // feed, so 1.6.0 is expected whatever the order.
        var release = Check(true, Release("1.4.0", Platform), Release("1.6.0", Platform), Release("9.0.0", Other), Release("0.9.0", Platform));
        Assert.Equal("1.6.0", release.GetProperty("version").GetString());
        Assert.Equal(Platform, release.GetProperty("platform").GetString());
    }

    [Fact]
    public void OlderFeedNoSettingAndPlainInstallerAreRefused()
    {
        // Only 1.0.0 and 0.2.0 are listed for this platform, and the test expects a JSON null
        // result rather than either of them; 5.0.0 is for Other.
        Assert.Equal(JsonValueKind.Null, Check(true, Release("1.0.0", Platform), Release("0.2.0", Platform), Release("5.0.0", Other)).ValueKind);
        // A plain http installer address must fail with an error naming HTTPS.
        Assert.Contains("HTTPS", Check(false, Release("2.0.0", Platform, "http://downloads.example.com/toolbox.pkg")).GetString());
        // With a null entry for TOOLBOX_RELEASE_FEED, the error text is expected to name that
        // variable.
        Assert.Contains("TOOLBOX_RELEASE_FEED", Bridge(TempDir(), new { command = "check-public-release" }, false, new Dictionary<string, string?> { ["TOOLBOX_RELEASE_FEED"] = null }).GetString());
    }
}
