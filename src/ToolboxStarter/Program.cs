/*
 * Builds a signed starter catalog in the directory given as the only argument, then checks it.
 * Each manifest in the shipped Catalog/manifests.json is serialized, signed with a key made for
 * this run, and written as its id plus .toolboxmodule beside the public key. Demo files are then
 * copied. Each smoke check runs against a catalog built from a fresh temporary profile that is
 * deleted afterwards. Any exception prints its message and exits with 1.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Toolbox.Core;

try {
    if (args is not [{ } starter]) {
        throw new ArgumentException("Usage: ToolboxStarter <starter-dir>");
    }

    string shipped = Path.Combine(AppContext.BaseDirectory, "Catalog");
    Directory.CreateDirectory(starter);
    // The private key is never saved, so each run re-signs every package with a new key.
    using var key = RSA.Create(3072);
    File.WriteAllText(Path.Combine(starter, "staging-public.pem"), key.ExportSubjectPublicKeyInfoPem());
    foreach (var manifest in LocalJson.Read<ModuleManifest[]>(Path.Combine(shipped, "manifests.json")) ?? []) {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(manifest, LocalJson.Options);
        byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        LocalJson.Write(Path.Combine(starter, manifest.Id + ".toolboxmodule"),
            new SignedPackage(Convert.ToBase64String(payload), Convert.ToBase64String(signature)));
    }

    foreach (string demo in Directory.EnumerateFiles(shipped, "*-demo.*")) {
        File.Copy(demo, Path.Combine(starter, Path.GetFileName(demo)), true);
    }

    (string Name, Action<ModuleCatalog, string> Verify)[] smokes = [
        ("StudioSmoke", StudioSmoke.Verify), ("AudioModulesSmoke", AudioModulesSmoke.Verify),
        ("IdeaCollisionsSmoke", IdeaCollisionsSmoke.Verify), ("RewindSmoke", RewindSmoke.Verify),
        ("MemoryCheckSmoke", MemoryCheckSmoke.Verify),
    ];
    foreach (var (name, verify) in smokes) {
        string profile = Path.Combine(Path.GetTempPath(), "toolbox-profile-" + Guid.NewGuid().ToString("N"));
        try {
            verify(ModuleCatalog.FromStarterCatalog(profile, starter), starter);
            Console.WriteLine(name + " verified.");
        } finally {
            Directory.Delete(profile, true);
        }
    }
} catch (Exception exception) {
    Console.Error.WriteLine(exception.Message);
    return 1;
}

return 0;
