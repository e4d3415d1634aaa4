/*
 * Calls library classes directly for checks that no bridge command reaches. These are update
 * metadata verification, the signed remote module catalog, and the parsers that accept model
 * output only when it stays within the given notes, paths or candidates. One shared 2048-bit key
 * signs everything unless a test passes another.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Toolbox.Core;
using Xunit;

namespace Toolbox.Tests;

/// <summary>The library calls that no bridge command reaches.</summary>
public class LibraryTests
{
    private static readonly RSA Key = RSA.Create(2048);

    private static SignedPackage Sign(object value, RSA? key = null) => Tools.Sign(value, key ?? Key);

    [Fact]
    public void UpdateVerifierAcceptsSignedReleaseAndRefusesBadSignatureOrStaleVersion()
    {
        var verifier = new UpdateVerifier(new UpdateChannel("stable", "https://updates.example.com/feed", Key.ExportSubjectPublicKeyInfoPem(), ["downloads.example.com"], []));
        var release = new UpdateRelease("1.2.0", "stable", "win-x64", "https://downloads.example.com/toolbox.exe", 100, new string('a', 64), "Fixes");
        // A release signed by the channel key, newer than 1.0.0 and on a listed host comes back
        // equal to the signed one.
        Assert.Equal(release, verifier.Verify(Sign(release), new Version(1, 0, 0), null));
        using var other = RSA.Create(2048);
        // Signed by a key other than the channel's.
        Assert.Contains("signature is invalid", Assert.Throws<InvalidDataException>(() => verifier.Verify(Sign(release, other), new Version(1, 0, 0), null)).Message);
        // An installed version equal to the release counts as stale.
        Assert.Contains("stale", Assert.Throws<InvalidDataException>(() => verifier.Verify(Sign(release), new Version(1, 2, 0), null)).Message);
        // Changing the installer before signing still yields a valid signature, so the host check
        // is what refuses it.
        Assert.Contains("not approved", Assert.Throws<InvalidDataException>(() => verifier.Verify(Sign(release with { Installer = "https://elsewhere.example.com/t.exe" }), new Version(1, 0, 0), null)).Message);
    }

    [Fact]
    public void RemoteCatalogAcceptsSignedIndexAndRefusesHashMismatch()
    {
        var packages = new ModuleCatalog(Tools.TempDir(), Key.ExportSubjectPublicKeyInfoPem(), new Version(1, 0, 0));
        var remote = new RemoteCatalog(packages, new CatalogChannel(["packages.example.com"]));
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(Sign(new ModuleManifest("text-cleaner", "1.0.0", "1.0.0", 1, "Text Cleaner", "", "", "", "", [])), LocalJson.Options);
        var entry = new CatalogEntry("text-cleaner", "1.0.0", data.Length, Convert.ToHexString(SHA256.HashData(data)), "https://packages.example.com/text-cleaner.toolboxmodule");
        var signedIndex = Sign(new CatalogIndex(3, [entry]));

        // The index carries sequence 3; a last-seen value of 2 accepts it and 4 makes it stale.
        Assert.Equal(entry, remote.VerifyIndex(signedIndex, 2).Entries.Single());
        Assert.Contains("stale", Assert.Throws<InvalidDataException>(() => remote.VerifyIndex(signedIndex, 4)).Message);
        // An entry URL on a host outside the channel list fails even with a valid signature.
        Assert.Throws<InvalidDataException>(() => remote.VerifyIndex(Sign(new CatalogIndex(3, [entry with { Url = "https://other.example.com/x" }])), 1));
        Assert.Equal("text-cleaner", packages.Verify(remote.VerifyPackage(entry, data)).Id);
        // Flipping one bit keeps the length equal to the entry's, so only the SHA-256 comparison
        // catches it.
        data[^2] ^= 1;
        Assert.Contains("signed hash", Assert.Throws<InvalidDataException>(() => remote.VerifyPackage(entry, data)).Message);
    }

    [Fact]
    public void ModelActionsKeepOnlyGroundedOwnersAndDates()
    {
        const string source = "TODO: Ana sends the deck by 2026-12-12\nTODO: someone or Bob books the room";
        var actions = ModelResults.ParseActions("""{"actions":[{"text":"Send the deck","evidence":"TODO: Ana sends the deck by 2026-12-12","owner":"Ana","deadline":"2026-12-12"},{"text":"Book the room","evidence":"TODO: someone or Bob books the room","owner":"Bob","deadline":"2026-12-13"}]}""", source);
        // The first action's owner and deadline both appear in its source line, so they are kept.
        Assert.Equal(("Ana", "2026-12-12"), (actions[0].Owner, actions[0].Deadline));
        // The second action's claimed deadline appears nowhere in the source, and both its owner
        // and its deadline come back null.
        Assert.Equal((null, null), (actions[1].Owner, actions[1].Deadline));
        // One action whose evidence is not in the notes fails the whole parse.
        Assert.Throws<InvalidDataException>(() => ModelResults.ParseActions("""{"actions":[{"text":"Invented","evidence":"not in the notes","owner":"","deadline":""}]}""", source));
    }

    [Fact]
    public void ModelCategoriesFeedSortAndRefuseOutOfRangeIndex()
    {
        string[] paths = ["/files/report.txt", "/files/photo.png"];
        var suggestions = ModelResults.ParseCategories("""{"categories":[{"index":0,"category":"Archives"}]}""", paths.Length);
        // Index 0 takes the suggested Archives folder; the photo has no suggestion and falls back
        // to Images by extension.
        Assert.Equal(["/files/Archives/report.txt", "/files/Images/photo.png"], FileSuggestions.Sort(paths, "", suggestions).Select(item => item.Destination));
        // Index 2 is out of range for two paths, and Secrets is refused as a category name.
        Assert.Throws<InvalidDataException>(() => ModelResults.ParseCategories("""{"categories":[{"index":2,"category":"Archives"}]}""", paths.Length));
        Assert.Throws<InvalidDataException>(() => ModelResults.ParseCategories("""{"categories":[{"index":0,"category":"Secrets"}]}""", paths.Length));
    }

    [Fact]
    public void ModelRankingFeedsRewindAndRefusesOutOfRangeIndex()
    {
        var draft = Rewind.Prepare("One sentence here.\nTwo sentence here.\nThree sentence here.\nFour sentence here.\nLast one.\n--- STOP HERE ---");
        // Ranked indexes 3 and 0 come out in source order, not ranking order; since 3 is accepted
        // and 4 refused, the draft has exactly four candidates.
        var ranking = ModelResults.ParseRanking("""{"ranked":[3,0]}""", draft.Candidates.Count);
        Assert.Equal(["One sentence here.", "Four sentence here."], Rewind.Build(draft, ranking).Context.Select(quote => quote.Text));
        Assert.Throws<InvalidDataException>(() => ModelResults.ParseRanking("""{"ranked":[4]}""", draft.Candidates.Count));
        // Build refuses a repeated index.
        Assert.Throws<ArgumentException>(() => Rewind.Build(draft, [1, 1]));
    }
}
