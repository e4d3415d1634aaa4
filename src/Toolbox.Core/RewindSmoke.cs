/*
 * Runs an end-to-end check of Rewind against a starter folder and throws on the first failed step.
 * It first installs the text-cleaner package, then requires that Rewind is not yet installed, then
 * installs Rewind and confirms the installed version. Next it runs Rewind on the demo text and
 * checks the recap against the text above the marker. Finally it uninstalls Rewind and confirms
 * that Rewind is gone while text-cleaner still holds its original version.
 */
using System;
using System.IO;
using System.Linq;

namespace Toolbox.Core;

public static class RewindSmoke
{
    public static void Verify(ModuleCatalog catalog, string starterRoot)
    {
        var dependency = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "text-cleaner.toolboxmodule"));
        var dependencyManifest = catalog.Verify(dependency);
        // The granted capabilities are exactly those the package's own manifest declares.
        catalog.Install(dependency, dependencyManifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed(Rewind.ModuleId) is not null)
            throw new InvalidOperationException("The Rewind smoke test requires an empty profile.");
        var signed = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "rewind.toolboxmodule"));
        var manifest = catalog.Verify(signed);
        catalog.Install(signed, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed(Rewind.ModuleId)?.Version != manifest.Version)
            throw new InvalidOperationException("Rewind did not install.");

        string source = File.ReadAllText(Path.Combine(starterRoot, Rewind.DemoFile));
        var recap = Rewind.Run(source);
        // Element 0 is the text before the first marker, and each returned quote must occur
        // verbatim within it.
        string before = source.Split(Rewind.Marker, StringSplitOptions.None)[0];
        // The expected latest sentence is tied to the demo file's content, and the context must
        // hold the full three quotes.
        if (recap.Latest.Text != "She folded the chart and waited for the lighthouse bell." ||
            recap.Context.Count != 3 || (new[] { recap.Latest }.Concat(recap.Context)).Any(item => !before.Contains(item.Text, StringComparison.Ordinal)))
            throw new InvalidDataException("Rewind returned a quote outside the listened sample.");
        catalog.Uninstall(Rewind.ModuleId);
        // text-cleaner must still report the version it was installed with, showing that removing
        // Rewind left the other module in place.
        if (catalog.Installed(Rewind.ModuleId) is not null ||
            catalog.Installed("text-cleaner")?.Version != dependencyManifest.Version)
            throw new InvalidOperationException("Rewind removal changed another module or left itself installed.");
    }
}
