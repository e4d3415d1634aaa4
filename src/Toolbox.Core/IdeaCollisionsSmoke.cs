/*
 * Exercises the Idea Collisions module end to end against a catalog. It first makes sure
 * text-cleaner from the starter folder is installed and requires Idea Collisions to be absent. It
 * then verifies and installs the module with its manifest's capabilities and runs it on the
 * bundled demo text. Finally it uninstalls the module and confirms that text-cleaner remains at
 * the same version.
 */
namespace Toolbox.Core;
public static class IdeaCollisionsSmoke
{
    public static void Verify(ModuleCatalog catalog, string starterRoot)
    {
        var dependency = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "text-cleaner.toolboxmodule"));
        var dependencyManifest = catalog.Verify(dependency);
        // Text-cleaner is installed only when missing, so an existing installation is left
        // untouched.
        if (catalog.Installed("text-cleaner") is null) catalog.Install(dependency, dependencyManifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed(IdeaCollisions.ModuleId) is not null) throw new InvalidOperationException("The Idea Collisions smoke test requires it to start uninstalled.");
        var signed = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "idea-collisions.toolboxmodule"));
        var manifest = catalog.Verify(signed);
        catalog.Install(signed, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed(IdeaCollisions.ModuleId)?.Version != manifest.Version) throw new InvalidOperationException("Idea Collisions did not install.");
        var demo = File.ReadAllText(Path.Combine(starterRoot, IdeaCollisions.DemoFile));
        var report = IdeaCollisions.Run(demo);
        // Splitting on the marker gives the text before and after it, so each quote is checked
        // against its own passage. The first connection's second quote is pinned to one known demo
        // sentence.
        var sides = demo.Split(IdeaCollisions.Marker);
        if (report.Connections.Count != 2 || report.Connections.Any(item => item.SharedTerms.Count < 2 || !sides[0].Contains(item.First.Text, StringComparison.Ordinal) || !sides[1].Contains(item.Second.Text, StringComparison.Ordinal)) || report.Connections[0].Second.Text != "Most people reach for a phone the moment the street goes quiet.")
            throw new InvalidDataException("Idea Collisions returned a connection without exact quotes from both passages.");
        catalog.Uninstall(IdeaCollisions.ModuleId);
        if (catalog.Installed(IdeaCollisions.ModuleId) is not null || catalog.Installed("text-cleaner")?.Version != dependencyManifest.Version) throw new InvalidOperationException("Idea Collisions removal changed another module or left itself installed.");
    }
}
