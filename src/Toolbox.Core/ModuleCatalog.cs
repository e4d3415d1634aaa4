using System.Security.Cryptography;

namespace Toolbox.Core;

/// <summary>One inert catalog item; execution remains restricted to verified built-ins.</summary>
/// <param name="Id">Stable registered built-in module identifier.</param>
/// <param name="Version">Strictly increasing semantic version within a module identifier.</param>
/// <param name="MinimumHost">Minimum Toolbox version.</param>
/// <param name="Schema">Package schema revision.</param>
/// <param name="Title">Displayed title.</param>
/// <param name="Description">Displayed description.</param>
/// <param name="Example">Packaged inert example for generic previews.</param>
/// <param name="Input">Input contract label.</param>
/// <param name="Output">Output contract label.</param>
/// <param name="Capabilities">Requested operation identifiers for explicit review.</param>
public sealed record ModuleManifest(
    string Id,
    string Version,
    string MinimumHost,
    int Schema,
    string Title,
    string Description,
    string Example,
    string Input,
    string Output,
    string[] Capabilities);

/// <summary>A JSON manifest plus a detached RSA signature of its exact payload.</summary>
public sealed record SignedPackage(string Payload, string Signature);

/// <summary>The active package and the one it replaced.</summary>
/// <param name="Active">Package recorded when this catalog state was last written.</param>
/// <param name="Previous">Immediate predecessor, kept for rollback.</param>
public sealed record InstalledPackage(SignedPackage Active, SignedPackage? Previous);

/// <summary>Verifies signed module packages and tracks their installed state locally.</summary>
public sealed class ModuleCatalog
{
    public const int MaximumPackageBytes = 65_536;
    public ModuleCatalog(string root, string publicKey, Version hostVersion, IReadOnlyDictionary<string, string>? scopedKeys = null)
    {
        this.root = root;
        this.publicKey = publicKey;
        this.hostVersion = hostVersion;
        this.scopedKeys = scopedKeys ?? new Dictionary<string, string>(StringComparer.Ordinal);
        Directory.CreateDirectory(root);
    }
    /// <summary>Builds a catalog from the staging key plus any per-module keys found beside it.</summary>
    public static ModuleCatalog FromStarterCatalog(string stateRoot, string starterRoot)
    {
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only supported identifiers are probed, so Add never sees a duplicate.
        foreach (var id in SupportedModules) { var scopedKey = Path.Combine(starterRoot, $"{id}-public.pem"); if (File.Exists(scopedKey)) keys.Add(id, File.ReadAllText(scopedKey)); }
        return new(stateRoot, File.ReadAllText(Path.Combine(starterRoot, "staging-public.pem")), HostVersion.Current, keys);
    }
    /// <summary>Reads one bounded JSON package from disk.</summary>
    public static SignedPackage ReadPackage(string path)
    {
        using var stream = File.OpenRead(path);
        // The file size is checked before any JSON is parsed.
        if (stream.Length > MaximumPackageBytes) throw new InvalidDataException("Module package exceeds the size limit.");
        return System.Text.Json.JsonSerializer.Deserialize<SignedPackage>(stream, LocalJson.Options) ?? throw new InvalidDataException("Module package is empty.");
    }
    /// <summary>Accepts a supported manifest only if its RSA signature matches the catalog key or the module's scoped key.</summary>
    public ModuleManifest Verify(SignedPackage package)
    {
        var (payload, signature) = Decode(package);
        var manifest = System.Text.Json.JsonSerializer.Deserialize<ModuleManifest>(payload, LocalJson.Options);
        // The manifest is parsed before the signature check because its Id selects the scoped key.
        // Schema must be exactly 1, and both versions must parse before any later comparison.
        if (manifest == null || manifest.Schema != 1 || manifest.Id == null || !SupportedModules.Contains(manifest.Id) || !Version.TryParse(manifest.Version, out _) || !Version.TryParse(manifest.MinimumHost, out var minimumHost) || manifest.Capabilities == null || string.IsNullOrWhiteSpace(manifest.Title)) throw new InvalidDataException("Module manifest is unsupported.");
        var verifiedCurrent = VerifySignature(payload, signature, publicKey);
        // The catalog key is tried first. A scoped key is looked up only by the manifest's own Id,
        // so a module key cannot sign a package for any other module.
        if (!verifiedCurrent && (!scopedKeys.TryGetValue(manifest.Id, out var scopedKey) || !VerifySignature(payload, signature, scopedKey))) throw new InvalidDataException("Module package signature is invalid.");
        // The host check follows the signature check, so this message is only reported for
        // authentically signed packages.
        if (minimumHost > hostVersion) throw new InvalidDataException($"Module requires Toolbox {minimumHost}.");
        return manifest;
    }
    /// <summary>
    /// Only the catalog key is accepted here, and no manifest checks run.
    /// </summary>
    internal byte[] VerifyPayload(SignedPackage package)
    { var (payload, signature) = Decode(package); if (!VerifySignature(payload, signature, publicKey)) throw new InvalidDataException("Catalog signature is invalid."); return payload; }
    private static (byte[] Payload, byte[] Signature) Decode(SignedPackage package)
    {
        // Limits apply to the Base64 text before decoding, so a payload decodes to at most 49,152
        // bytes and a signature of 1,024 characters to at most 768 bytes. Malformed Base64 throws
        // a FormatException rather than InvalidDataException.
        if (package.Payload == null || package.Signature == null || package.Payload.Length > MaximumPackageBytes || package.Signature.Length > 1024) throw new InvalidDataException("Module package is malformed.");
        return (Convert.FromBase64String(package.Payload), Convert.FromBase64String(package.Signature));
    }
    private static bool VerifySignature(byte[] payload, byte[] signature, string publicKey)
    { using var rsa = RSA.Create(); rsa.ImportFromPem(publicKey); return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
    /// <summary>Returns the active manifest only if its locally installed package still verifies.</summary>
    public ModuleManifest? Installed(string id) => ReadInstalled(id)?.Active is {} package ? Verify(package) : null;
    /// <summary>Rollback is available only when a previous package is recorded.</summary>
    public bool CanRollback(string id) => ReadInstalled(id)?.Previous is not null;
    /// <summary>Installs a newer verified version that introduces no unapproved capability.</summary>
    public void Install(SignedPackage package, IReadOnlySet<string> approvedCapabilities)
    {
        var manifest = Verify(package);
        var existing = ReadInstalled(manifest.Id);
        var installed = existing is null ? null : Verify(existing.Active);
        // Versions compare numerically, so 1.10 is newer than 1.9. An equal version is rejected.
        // Parse cannot fail here because Verify already ran TryParse on both values.
        if (installed is not null && Version.Parse(manifest.Version) <= Version.Parse(installed.Version)) throw new InvalidOperationException("This package is no newer than the installed version.");
        var previous = installed?.Capabilities ?? [];
        // Only capabilities absent from the installed version need approval. On a first install,
        // every requested capability must be approved.
        if (manifest.Capabilities.Except(previous, StringComparer.Ordinal).Any(capability => !approvedCapabilities.Contains(capability))) throw new InvalidOperationException("Module capabilities need approval.");
        // Only one level of history is kept: the current Active becomes Previous, and any older
        // Previous is discarded.
        LocalJson.Write(StatePath(manifest.Id), new InstalledPackage(package, existing?.Active), true);
    }
    /// <summary>Restores the previous package after verifying it, without redownload.</summary>
    public void Rollback(string id)
    {
        var existing = ReadInstalled(id);
        if (existing?.Previous is not {} previous) throw new InvalidOperationException("No previous package is available.");
        if (Verify(previous).Id != id) throw new InvalidDataException("Previous package belongs to a different module.");
        // Previous is cleared, so a second rollback is refused until another install.
        LocalJson.Write(StatePath(id), new InstalledPackage(previous, null), true);
    }
    /// <summary>Removes the installed state recorded for a module.</summary>
    public void Uninstall(string id) => File.Delete(StatePath(id));
    private InstalledPackage? ReadInstalled(string id)
    {
        var path = StatePath(id);
        if (!File.Exists(path)) return null;
        var package = LocalJson.Read<InstalledPackage>(path) ?? throw new InvalidDataException("Installed package is empty.");
        // Every read re-verifies the stored package, so a key change or a state file copied under
        // another module's name makes the read throw.
        if (Verify(package.Active).Id != id) throw new InvalidDataException("Installed package belongs to a different module.");
        return package;
    }
    /// <summary>
    /// Only listed identifiers map to a file, which keeps the path inside root.
    /// </summary>
    private string StatePath(string id) => SupportedModules.Contains(id) ? Path.Combine(root, id + ".json") : throw new ArgumentException("Unknown module.", nameof(id));
    private static readonly HashSet<string> SupportedModules = new(StringComparer.Ordinal) { "screenshot-finder", "region-ocr", "clip-vault", "downloads-sorter", "batch-renamer", "autoclicker", "stay-awake", "notes-to-actions", "drop-recipes", "duplicate-finder", "text-cleaner", "rewind", "margin-notes", "bug-interview", "idea-collisions", "memory-check", "sample-detective", "mix-ab", "spec-shredder", "source-ledger", "brand-stress-test", "demo-builder", "screenshot-redline", "text-compare" };
    private readonly string root;
    private readonly string publicKey;
    private readonly Version hostVersion;
    private readonly IReadOnlyDictionary<string, string> scopedKeys;
}
