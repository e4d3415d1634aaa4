/*
 * Checks the module catalog and each module's bridge command end to end. The starter program is
 * run to build a signed catalog. A private copy of the starter folder then goes through install
 * with capability approval, tampered and re-signed imports, rollback and uninstall. The remaining
 * tests each install one module into a fresh data folder and compare its answer on demo text with
 * fixed expectations.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Toolbox.Core;
using Xunit;
using static Toolbox.Tests.Tools;

namespace Toolbox.Tests;

public class ModuleTests
{
    /// <summary>
    /// Reads a demo file from the Starter folder that Tools names.
    /// </summary>
    private static string Demo(string name) => File.ReadAllText(Path.Combine(Starter, name));

    [Fact]
    public void StarterWritesSignedCatalogAndPassesItsSmokes()
    {
        string directory = TempDir();
        // Runs the starter as a separate process in an empty folder.
        var (code, output) = Run("ToolboxStarter.dll", [directory]);
        Assert.True(code == 0, output);
        // Five smokes are in the starter's list, so five verified lines are expected.
        Assert.Equal(5, output.Split('\n').Count(line => line.EndsWith("Smoke verified.")));
        // One package per shipped manifest: fourteen.
        Assert.Equal(14, Directory.GetFiles(directory, "*.toolboxmodule").Length);
        // With no argument the usage check fails and the process exits with 1.
        Assert.Equal(1, Run("ToolboxStarter.dll", []).Code);
    }

    [Fact]
    public void CatalogInstallImportRollbackAndUninstall()
    {
        string starter = TempDir(), data = TempDir();
        // Works on a copy of the starter folder, so the per-module key written below stays out of
        // the shared one.
        foreach (string file in Directory.GetFiles(Starter)) File.Copy(file, Path.Combine(starter, Path.GetFileName(file)));
        JsonElement Send(object request, bool ok = true) => Bridge(data, request, ok, starterDir: starter);
        string? Installed() => Send(new { command = "catalog" }).EnumerateArray()
            .Single(item => item.GetProperty("manifest").GetProperty("id").GetString() == "text-cleaner").GetProperty("installedVersion").GetString();

        // All fourteen catalog entries are listed and none is installed yet.
        Assert.Equal(14, Send(new { command = "catalog" }).GetArrayLength());
        Assert.Null(Installed());
        // Without approved capabilities the install is refused; passing AllCapabilities next
        // succeeds.
        Assert.Equal("Module capabilities need approval.", Send(new { command = "install", id = "text-cleaner" }, false).GetString());
        Send(new { command = "install", id = "text-cleaner", approved = AllCapabilities });
        Assert.Equal("1.0.0", Installed());
        string package = Path.Combine(starter, "text-cleaner.toolboxmodule");
        var manifest = Send(new { command = "describe-package", path = package }).Deserialize<ModuleManifest>(LocalJson.Options)!;
        Assert.Equal("Text Cleaner", manifest.Title);

        string tampered = Path.Combine(data, "tampered.toolboxmodule");
        var original = ModuleCatalog.ReadPackage(package);
        // The payload is changed to claim 2.0.0 while the original signature is kept, so the
        // signature no longer matches.
        string payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(manifest with { Version = "2.0.0" }, LocalJson.Options));
        LocalJson.Write(tampered, original with { Payload = payload });
        Assert.Equal("Module package signature is invalid.", Send(new { command = "import", id = "text-cleaner", path = tampered }, false).GetString());

        using var scoped = RSA.Create(2048);
        // A public key file named after the module lets a package signed with a key other than the
        // starter's import for that module.
        File.WriteAllText(Path.Combine(starter, "text-cleaner-public.pem"), scoped.ExportSubjectPublicKeyInfoPem());
        string newer = Path.Combine(data, "newer.toolboxmodule");
        LocalJson.Write(newer, Sign(manifest with { Version = "1.1.0" }, scoped));
        Send(new { command = "import", id = "text-cleaner", path = newer, approved = AllCapabilities });
        Assert.Equal("1.1.0", Installed());
        // Reinstalling the starter package at 1.0.0 over 1.1.0 is refused as not newer.
        Assert.Equal("This package is no newer than the installed version.", Send(new { command = "install", id = "text-cleaner", approved = AllCapabilities }, false).GetString());
        // Rollback returns to the previous package; the second rollback finds none left.
        Send(new { command = "rollback", id = "text-cleaner" });
        Assert.Equal("1.0.0", Installed());
        Assert.Equal("No previous package is available.", Send(new { command = "rollback", id = "text-cleaner" }, false).GetString());
        Send(new { command = "uninstall", id = "text-cleaner" });
        Assert.Null(Installed());
    }

    /// <summary>
    /// A fresh data folder has no modules, so text-compare is refused.
    /// </summary>
    [Fact]
    public void ModuleCommandIsRefusedUntilInstalled()
        => Assert.Equal("Install this module before using its workflow.", Bridge(TempDir(), new { command = "text-compare", text = "a", value = "b" }, false).GetString());

    [Fact]
    public void IdeaCollisionsQuoteBothPassages()
    {
        var report = Bridge(Install("idea-collisions"), new { command = "idea-collisions", text = Demo(IdeaCollisions.DemoFile) });
        var connections = report.GetProperty("connections");
        // Two connections come back with both passages quoted; the unsupported pair shares only
        // the term quiet.
        Assert.Equal(2, connections.GetArrayLength());
        Assert.Equal("Most people reach for a phone the moment the street goes quiet.", connections[0].GetProperty("second").GetProperty("text").GetString());
        Assert.Equal(["quiet"], report.GetProperty("unsupported")[0].GetProperty("sharedTerms").Deserialize<string[]>()!);
    }

    [Fact]
    public void MemoryCheckJudgesRecallAndListsMissedSentence()
    {
        string data = Install("memory-check");
        var report = Bridge(data, new { command = "memory-check", text = Demo(MemoryCheck.DemoFile) });
        Assert.Equal(["grounded", "contradicted", "uncertain"], report.GetProperty("judgments").EnumerateArray().Select(item => item.GetProperty("verdict").GetString()));
        Assert.Equal("The source gives 140 where the recall says 120.", report.GetProperty("judgments")[1].GetProperty("reason").GetString());
        Assert.Equal(8, report.GetProperty("missing").EnumerateArray().Single().GetProperty("line").GetInt32());
        // Recall and source are split by the SOURCE NOTE marker; a plural in the recall still
        // grounds against the singular with each in the source.
        var plural = Bridge(data, new { command = "memory-check", text = "The keeper trimmed the candles.\n--- SOURCE NOTE ---\nThe keeper trimmed each candle." });
        Assert.Equal("grounded", plural.GetProperty("judgments")[0].GetProperty("verdict").GetString());
    }

    [Fact]
    public void RewindRecapsAndKeepsNamedSessions()
    {
        string data = Install("text-cleaner", "rewind");
        var recap = Bridge(data, new { command = "rewind", text = Demo(Rewind.DemoFile) });
        Assert.Equal("She folded the chart and waited for the lighthouse bell.", recap.GetProperty("latest").GetProperty("text").GetString());
        // The recap gives the newest sentence as latest plus three passages of context.
        Assert.Equal(3, recap.GetProperty("context").GetArrayLength());

        string source = Demo(Rewind.SessionDemoFile);
        // Session names are trimmed and kept as typed.
        Assert.Equal("Train", Bridge(data, new { command = "rewind-session-save", value = " Train ", text = source }).GetString());
        // A second save under the same name in another case is refused unless replaceSession is
        // set.
        Assert.Contains("Open the existing session", Bridge(data, new { command = "rewind-session-save", value = "train", text = source }, false).GetString());
        Bridge(data, new { command = "rewind-session-save", value = "train", text = source + "More.", replaceSession = true });
        // Replacing keeps a single session, now listed under the newer spelling.
        Assert.Equal(["train"], Bridge(data, new { command = "rewind-sessions" }).Deserialize<string[]>()!);
        // Open matches the name regardless of case and returns the replaced text.
        Assert.EndsWith("More.", Bridge(data, new { command = "rewind-session-open", value = "TRAIN" }).GetProperty("source").GetString());
        // Delete trims the name and matches it regardless of case, like open.
        Bridge(data, new { command = "rewind-session-delete", value = " Train " });
        Assert.Equal(0, Bridge(data, new { command = "rewind-sessions" }).GetArrayLength());
        Assert.Equal("That saved session is missing.", Bridge(data, new { command = "rewind-session-open", value = "Train" }, false).GetString());
    }

    [Fact]
    public void SpecShredderFindsConflictAndWritesDecision()
    {
        string data = Install("spec-shredder"), text = Demo("spec-shredder-demo.txt");
        var conflict = Bridge(data, new { command = "studio-conflicts", text }).EnumerateArray().Single();
        Assert.Equal((1, 2, "Automatic vs manual-only save"), (conflict.GetProperty("firstLine").GetInt32(), conflict.GetProperty("secondLine").GetInt32(), conflict.GetProperty("kind").GetString()));
        Assert.StartsWith("Keep line 1\nThe editor saves drafts automatically", Bridge(data, new { command = "studio-decision", text, id = "1-2", value = "first" }).GetString());
        Assert.Contains("press Save", Bridge(data, new { command = "studio-decision", text, id = "1-2", value = "second" }).GetString());
        // 1-3 names no conflict that was found.
        Assert.Equal("Choose a current conflict.", Bridge(data, new { command = "studio-decision", text, id = "1-3" }, false).GetString());
    }

    [Fact]
    public void SourceLedgerRowsClaims()
    {
        var rows = Bridge(Install("source-ledger"), new { command = "studio-ledger", text = Demo("source-ledger-demo.txt"), value = Demo("source-ledger-source-demo.txt") }).GetProperty("rows");
        // The three claims get an exact-wording row, a related-passage row and a source-gap row,
        // in that order.
        Assert.Equal(["Exact wording", "Review related passage", "Source gap"], rows.EnumerateArray().Select(row => row.GetProperty("title").GetString()));
        Assert.Contains("9 p.m.", rows[1].GetProperty("evidence").GetString());
    }

    [Fact]
    public void TextCompareReportsChanges()
    {
        var result = Bridge(Install("text-compare"), new { command = "text-compare", text = Demo(TextCompare.BeforeDemo), value = Demo(TextCompare.AfterDemo) });
        // One line is added and one changed between the two demo texts.
        Assert.Equal("1 added · 0 removed · 1 changed", result.GetProperty("summary").GetString());
        Assert.Contains("After 4: Nothing is sent to a server.", result.GetProperty("report").GetString());
    }

    [Fact]
    public void ScreenshotRedlineNotesSmallMatchingLabels()
    {
        string data = Install("screenshot-redline");
        // Asking for the sample yields two notes.
        Assert.Equal(2, Bridge(data, new { command = "studio-redline", text = "Find the delivery date before paying", value = "sample" }).GetArrayLength());
        // All three labels contain the term from the request, yet only the first region is noted.
        var regions = new[] { new VisualRegion("Delivery window", .1, .1, .2, .03), new VisualRegion("Delivery big", .1, .5, .2, .3), new VisualRegion("Delivery outside", .9, .1, .2, .03) };
        var notes = Bridge(data, new { command = "studio-redline", text = "Check the delivery", regions });
        Assert.Equal("Delivery window", notes.EnumerateArray().Single().GetProperty("region").GetProperty("label").GetString());
    }

    [Fact]
    public void BrandStressTestFitsAndRefusesBadColour()
    {
        string data = Install("brand-stress-test");
        // paths carries two dimensions as text; 96 × 15 keeps their 6.4 ratio (640 / 100).
        var review = Bridge(data, new { command = "studio-brand", paths = new[] { "640", "100" }, text = "#51b59d", value = "#182130" });
        Assert.StartsWith("Logo fits at 96 × 15 px.", review.GetProperty("rows")[0].GetProperty("detail").GetString());
        // A colour name instead of a six-digit hex value is refused.
        Assert.Contains("Use six hexadecimal digits", Bridge(data, new { command = "studio-brand", paths = new[] { "640", "100" }, text = "green", value = "#182130" }, false).GetString());
    }

    [Fact]
    public void DemoBuilderWritesTwentySecondScript()
    {
        // With StudioVisual.DemoCaptions as captions, the script shows the first screenshot from 3
        // to 8 s and ends with an end card from 18 to 20 s.
        string script = Bridge(Install("demo-builder"), new { command = "studio-demo", text = "Cutroom trims video", paths = StudioVisual.DemoCaptions }).GetString()!;
        Assert.Contains("3–8 s · Screenshot 1\nImport the original clips", script);
        Assert.EndsWith("18–20 s · End card\nHold the final screenshot and show the project name.", script);
    }
}
