/*
 * Smoke check for the module catalog that makes sure text-cleaner is installed and installs Memory
 * Check from its package. It then runs the demo text through MemoryCheck.Run, uninstalls Memory
 * Check and confirms text-cleaner is still installed at its verified version. Any failed
 * expectation throws.
 */
using System;
using System.IO;
using System.Linq;

namespace Toolbox.Core;

/// <summary>
/// Proves the starter demonstrates independent installation and clean removal of Memory Check.
/// </summary>
public static class MemoryCheckSmoke
{
    public static void Verify(ModuleCatalog catalog, string starterRoot)
    {
        var textPackage = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "text-cleaner.toolboxmodule"));
        var textManifest = catalog.Verify(textPackage);
        // Installs text-cleaner only when absent, so its version can be compared after Memory
        // Check is removed.
        if (catalog.Installed("text-cleaner") is null)
        {
            catalog.Install(textPackage, textManifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        }
        // Memory Check must start uninstalled so both install and uninstall are exercised.
        if (catalog.Installed(MemoryCheck.ModuleId) is not null)
        {
            throw new InvalidOperationException("The Memory Check smoke test requires it to start uninstalled.");
        }

        var memoryPackage = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, MemoryCheck.ModuleId + ".toolboxmodule"));
        var manifest = catalog.Verify(memoryPackage);
        catalog.Install(memoryPackage, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed(MemoryCheck.ModuleId)?.Version != manifest.Version)
        {
            throw new InvalidOperationException("Memory Check did not install.");
        }
        var text = File.ReadAllText(Path.Combine(starterRoot, MemoryCheck.DemoFile));
        // Text after the first marker, used to confirm each evidence excerpt appears verbatim in
        // the note.
        var note = text.Split(MemoryCheck.Marker, StringSplitOptions.None)[1];
        var report = MemoryCheck.Run(text);
        if (!report.Judgments.Select(item => item.Verdict).SequenceEqual(
                new[] { MemoryCheck.Grounded, MemoryCheck.Contradicted, MemoryCheck.Uncertain }) ||
            report.Judgments.Any(item => item.Evidence is null || !note.Contains(item.Evidence.Text, StringComparison.Ordinal)) ||
            report.Missing.Select(item => item.Line).SingleOrDefault() != 8)
        {
            throw new InvalidDataException("Memory Check returned a judgment without an exact source excerpt.");
        }

        catalog.Uninstall(MemoryCheck.ModuleId);
        if (catalog.Installed(MemoryCheck.ModuleId) is not null ||
            catalog.Installed("text-cleaner")?.Version != textManifest.Version)
        {
            throw new InvalidOperationException("Memory Check removal changed another module or left itself installed.");
        }
    }
}
