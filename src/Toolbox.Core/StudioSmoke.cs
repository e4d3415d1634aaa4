/*
 * Smoke-tests five studio modules. It installs each packaged module with the capabilities its
 * manifest declares, then runs each module's text or image logic against the demo files under
 * root, and finally uninstalls the modules one by one. A failed check throws InvalidDataException
 * naming the module, so the first failure stops the run.
 */
using System.Buffers.Binary;
using System.IO;

namespace Toolbox.Core;

public static class StudioSmoke
{
    public static void Verify(ModuleCatalog catalog, string root)
    {
        string[] ids = ["spec-shredder", "source-ledger", "screenshot-redline", "brand-stress-test", "demo-builder"];
        foreach (string id in ids)
        {
            var package = ModuleCatalog.ReadPackage(Path.Combine(root, id + ".toolboxmodule"));
            var manifest = catalog.Verify(package);
            // Install receives the capability set listed in the manifest that Verify returned for
            // this package.
            catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        }
        SpecConflict conflict = StudioText.Conflicts(Read("spec-shredder")).Single();
        Require(conflict.FirstLine == 1 && conflict.SecondLine == 2 && StudioText.Decision(conflict, false).Contains("press Save", StringComparison.Ordinal), "spec-shredder");

        StudioResult claims = StudioText.MatchClaims(Read("source-ledger"), Read("source-ledger-source"));
        Require(claims.Rows.Select(row => row.Title).SequenceEqual(["Exact wording", "Review related passage", "Source gap"])
            && claims.Rows[1].Evidence?.Contains("9 p.m.", StringComparison.Ordinal) == true
            && claims.Rows[2].Evidence is null, "source-ledger");

        var notes = StudioVisual.Inspect("Find the delivery date before paying", StudioVisual.RedlineSample);
        Require(Png(root, "screenshot-redline-demo.png").Width == 640
            && notes.Count == 2
            && notes.All(item => item.Region.Inside), "screenshot-redline");

        (int width, int height) = Png(root, "brand-stress-test-demo.png");
        StudioResult review = StudioVisual.Stress(width, height, "#51b59d", "#182130");
        Require(review.Rows.Select(row => row.Title).SequenceEqual(["Thumbnail", "Packaging", "Storefront"])
            && review.Rows[0].Detail.Contains("96 × 15 px", StringComparison.Ordinal), "brand-stress-test");

        Require(StudioVisual.DemoScreens.All(name => Png(root, name).Width == 520)
            && StudioVisual.Script("Cutroom", StudioVisual.DemoCaptions).Contains("18–20 s", StringComparison.Ordinal), "demo-builder");

        var remaining = ids.ToList();
        foreach (string id in ids)
        {
            catalog.Uninstall(id);
            remaining.Remove(id);
            // After each removal, only that module may be gone; every module still listed in
            // remaining must stay installed.
            Require(catalog.Installed(id) is null && remaining.All(other => catalog.Installed(other) is not null), id);
        }

        // Samples are read from "<id>-demo.txt", so "source-ledger-source" resolves to its own
        // file.
        string Read(string id) => File.ReadAllText(Path.Combine(root, id + "-demo.txt"));
    }

    private static void Require(bool passed, string id)
    {
        if (!passed) throw new InvalidDataException("The " + id + " sample or module lifecycle did not verify.");
    }

    private static (int Width, int Height) Png(string root, string name)
    {
        // Per the PNG format, the 8-byte signature is followed by the IHDR chunk's length and
        // type, so width and height sit big-endian at offsets 16 and 20. ReadExactly throws if the
        // file is shorter than 24 bytes.
        Span<byte> header = stackalloc byte[24];
        using var stream = File.OpenRead(Path.Combine(root, name));
        stream.ReadExactly(header);
        if (!header[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) throw new InvalidDataException(name + " is not a PNG.");
        return (BinaryPrimitives.ReadInt32BigEndian(header[16..]), BinaryPrimitives.ReadInt32BigEndian(header[20..]));
    }
}
