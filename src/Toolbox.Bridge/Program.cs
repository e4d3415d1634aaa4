/*
 * Runs a one-shot command bridge: it takes a data directory and a starter directory as arguments,
 * reads one JSON request from standard input, dispatches on its Command, and writes a JSON
 * envelope to standard output. Many commands first check that a named module is installed in the
 * catalog before they run. The local functions share the request, catalog, data and starter values
 * captured from the top-level code. Success writes ok with the result and exits 0; any exception
 * writes ok false with its message and exits 1.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Toolbox.Core;

try {
    // The list pattern matches only exactly two non-null arguments, so a missing or extra argument
    // ends in the error envelope.
    if (args is not [{ } data, { } starter]) {
        throw new ArgumentException("Toolbox bridge requires a data and starter directory.");
    }

    // All of standard input is one request; JSON that deserializes to null throws instead of
    // running a command.
    var request = JsonSerializer.Deserialize<BridgeRequest>(Console.In.ReadToEnd(), LocalJson.Options)
        ?? throw new InvalidDataException("Bridge request was empty.");
    var catalog = ModuleCatalog.FromStarterCatalog(Path.Combine(data, "modules"), starter);
    var jobs = new FileJobs(Path.Combine(data, "file-journal"));
    var rewindSessions = new RewindSessions(data);
    // These defaults let the handlers below take non-null values, with the rename pattern falling
    // back to "Prefix".
    var paths = request.Paths ?? [];
    var pattern = request.Pattern ?? "Prefix";
    var value = request.Value ?? "";
    var replacement = request.Replacement ?? "";
    object result = request.Command switch {
        "actions" => TextTools.ExtractActions(request.Text ?? ""),
        "clean" => TextTools.Clean(request.Text ?? ""),
        "search" => Search(request.Text ?? "", request.Images ?? []),
        "idea-collisions" => Collisions(),
        "memory-check" => Memory(),
        "audio-report" => OpenAudio(),
        "studio-conflicts" => IfInstalled("spec-shredder", () => StudioText.Conflicts(request.Text ?? "")),
        "studio-decision" => IfInstalled("spec-shredder", () => StudioText.Decision(
            StudioText.Conflicts(request.Text ?? "").FirstOrDefault(item
                => $"{item.FirstLine}-{item.SecondLine}" == request.Id)
                ?? throw new ArgumentException("Choose a current conflict."),
            value == "first")),
        "studio-ledger" => IfInstalled("source-ledger", () => StudioText.MatchClaims(request.Text ?? "", value)),
        "text-compare" => IfInstalled("text-compare", () => {
            var item = TextCompare.Run(request.Text ?? "", value);
            // Report() is called here so the report text is serialized next to the summary and
            // changes.
            return new { item.Summary, item.Changes, Report = item.Report() };
        }),
        "studio-redline" => IfInstalled("screenshot-redline", () => StudioVisual.Inspect(request.Text ?? "",
            value == "sample" ? StudioVisual.RedlineSample : request.Regions ?? [])),
        "studio-brand" => IfInstalled("brand-stress-test", () => {
            // For this command the paths array carries the logo width and height as text, for
            // example ["640","480"]; any other shape throws.
            if (paths.Length != 2
                || !int.TryParse(paths[0], out var width)
                || !int.TryParse(paths[1], out var height)) {
                throw new ArgumentException("Choose a readable logo image.");
            }

            return StudioVisual.Stress(width, height, request.Text ?? "", value);
        }),
        "studio-demo" => IfInstalled("demo-builder", () => StudioVisual.Script(request.Text ?? "", paths)),
        "voice-model" => await DownloadModel(),
        "voice-draft" => VoiceNotes.Draft(VoiceModule(), request.Text ?? ""),
        "voice-transcribe" => await Transcribe(),
        "verify-voice" => await VerifyVoice(),
        "catalog" => Directory.EnumerateFiles(starter, "*.toolboxmodule")
            .Select(ModuleCatalog.ReadPackage)
            .Select(catalog.Verify)
            .OrderBy(manifest => manifest.Title, StringComparer.Ordinal)
            .Select(manifest => new {
                Manifest = manifest,
                InstalledVersion = catalog.Installed(manifest.Id)?.Version,
                CanRollback = catalog.CanRollback(manifest.Id),
            })
            .ToArray(),
        "install" => InstallFromStarter(request.Id),
        "import" => InstallFromStarter(request.Id, request.Path),
        "rollback" => ChangeModule(request.Id, catalog.Rollback),
        "uninstall" => ChangeModule(request.Id, catalog.Uninstall),
        "recover" => jobs.Recover(),
        "describe-package" => catalog.Verify(ModuleCatalog.ReadPackage(request.Path ?? "")),
        "preview-rename" => jobs.Preview(FileSuggestions.Rename(paths, pattern, value, replacement)),
        "preview-sort" => jobs.Preview(FileSuggestions.Sort(paths)),
        "preview-recipe" => jobs.Preview(FileSuggestions.Recipe(paths, new SavedRecipe(
            request.RenameFirst, pattern, value, replacement))),
        "apply" => jobs.Apply(request.Rows ?? []),
        "undo" => jobs.Undo(request.Id ?? ""),
        "rewind" => Rewind(),
        "rewind-sessions" => IfInstalled("rewind", rewindSessions.List),
        "rewind-session-open" => IfInstalled("rewind", () => rewindSessions.Open(value)),
        "rewind-session-save" => IfInstalled("rewind", () => rewindSessions.Save(value, request.Text ?? "", request.ReplaceSession)),
        "rewind-session-delete" => IfInstalled("rewind", () => rewindSessions.Delete(value)),
        "check-public-release" => await PublicReleases.Check(RuntimeInformation.ProcessArchitecture == Architecture.Arm64
            ? "osx-arm64" : "osx-x64"),
        "duplicates" => Duplicates(paths),
        _ => throw new ArgumentException("Bridge command is unsupported."),
    };
    // The anonymous envelope is serialized with the shared options, so the result's own shape
    // decides the JSON under result.
    Console.Write(JsonSerializer.Serialize(new { ok = true, result }, LocalJson.Options));

    // With no imported path, the id becomes a file name under the starter directory, so only ASCII
    // letters, digits and hyphens are accepted and an id like "../x" is rejected. In both cases
    // the package's manifest id must equal the requested id before Install runs with the approved
    // names as an ordinal set.
    object InstallFromStarter(string? id, string? importedPath = null) {
        var packagePath = importedPath;
        if (importedPath is null) {
            if (id is null || !id.All(character => char.IsAsciiLetterOrDigit(character)
                || character == '-')) {
                throw new ArgumentException("Choose a valid module.");
            }

            packagePath = Path.Combine(starter, id + ".toolboxmodule");
        }

        var package = ModuleCatalog.ReadPackage(packagePath);
        var manifest = catalog.Verify(package);
        if (manifest.Id != id) {
            throw new InvalidDataException("Module identity does not match the reviewed package.");
        }

        catalog.Install(package, (request.Approved ?? [])
            .ToHashSet(StringComparer.Ordinal));
        return manifest;
    }

    // Accepts only the two voice modules and only once installed; callers that need just the check
    // ignore the returned id.
    string VoiceModule() {
        if (request.Id is not ("margin-notes" or "bug-interview") || catalog.Installed(request.Id) is null) {
            throw new InvalidOperationException("Install this voice module before using it.");
        }

        return request.Id;
    }

    async Task<bool> DownloadModel() {
        VoiceModule();
        await LocalSpeech.DownloadAsync(data, CancellationToken.None);
        return true;
    }

    async Task<string> Transcribe() {
        VoiceModule();
        return await LocalSpeech.TranscribeAsync(LocalSpeech.ModelPath(data), request.Path ?? "");
    }

    // This path does no install check here and hands the catalog and starter directory to the
    // smoke test instead.
    async Task<bool> VerifyVoice() {
        await VoiceSmoke.VerifyAsync(catalog, starter, request.Path ?? "");
        return true;
    }

    // The module id picks which audio tool runs, and only the two listed ids are accepted once
    // installed.
    AudioReport OpenAudio() {
        if (request.Id is not ("sample-detective" or "mix-ab") || catalog.Installed(request.Id) is null) {
            throw new InvalidOperationException("Install the audio module before opening audio.");
        }

        return AudioModules.Run(request.Id, paths);
    }

    // The action is passed as a delegate so it runs only after the install check succeeds.
    T IfInstalled<T>(string id, Func<T> action) {
        if (catalog.Installed(id) is null) {
            throw new InvalidOperationException("Install this module before using its workflow.");
        }

        return action();
    }

    // Same gate as IfInstalled, written inline with a module-specific message.
    CollisionReport Collisions()
        => catalog.Installed("idea-collisions") is null
            ? throw new InvalidOperationException("Install Idea Collisions before comparing passages.")
            : IdeaCollisions.Run(request.Text ?? "");

    MemoryReport Memory()
        => catalog.Installed("memory-check") is null
            ? throw new InvalidOperationException("Install Memory Check before checking a recall.")
            : MemoryCheck.Run(request.Text ?? "");

    // The full name is needed because this local function named Rewind hides the type name inside
    // the program.
    RewindRecap Rewind()
        => catalog.Installed("rewind") is null
            ? throw new InvalidOperationException("Install Rewind before building a recap.")
            : Toolbox.Core.Rewind.Run(request.Text ?? "");
} catch (Exception exception) {
    Console.Write(JsonSerializer.Serialize(new { ok = false, error = exception.Message }, LocalJson.Options));
    return 1;
}

return 0;

// A null id throws before the catalog change runs; true is returned so the command has a result to
// serialize.
static bool ChangeModule(string? id, Action<string> change) {
    change(id ?? throw new ArgumentException("Choose a valid module."));
    return true;
}

// Each image is scored against its file name without extension and its text; zero or negative
// scores are dropped and the best 40 kept. OrderByDescending is stable, so tied scores keep their
// input order.
static object Search(string query, IReadOnlyList<ImageEntry> images) => images
    .Select(item => new {
        path = item.Path,
        score = ScreenshotSearch.Score(query, Path.GetFileNameWithoutExtension(item.Path), item.Text),
        snippet = ScreenshotSearch.Snippet(query, item.Text, 280),
    })
    .Where(item => item.score > 0)
    .OrderByDescending(item => item.score)
    .Take(40)
    .ToArray();

// Missing files and reparse points are skipped, repeated paths collapse by full name, and only
// files sharing a length are hashed. For sizes 10, 10 and 20, just the two 10-byte files are read,
// and they form one sorted group only if their SHA-256 hex strings match.
static object Duplicates(string[] paths)
{
    return paths.Select(path => new FileInfo(path))
        .Where(file => file.Exists && (file.Attributes & FileAttributes.ReparsePoint) == 0)
        .DistinctBy(file => file.FullName)
        .GroupBy(file => file.Length)
        .Where(group => group.Count() > 1)
        .SelectMany(group => group.Select(file => {
            try {
                // FileShare.Read lets other readers keep the file open while it is hashed.
                using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                return (Path: file.FullName, Hash: (string?)Convert.ToHexString(SHA256.HashData(stream)));
            } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                return (Path: file.FullName, Hash: (string?)null);
            }
        }).Where(item => item.Hash is not null)
          .GroupBy(item => item.Hash!).Where(matches => matches.Count() > 1)
          .Select(matches => matches.Select(item => item.Path).Order().ToArray()))
        .ToArray();
}
