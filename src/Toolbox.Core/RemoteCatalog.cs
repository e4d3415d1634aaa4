/*
 * Checks a signed package index and then each downloaded package against that index. VerifyIndex
 * has the ModuleCatalog check the signed payload, then deserializes it and rejects the whole index
 * if its revision or size is unacceptable or if any single entry is malformed. VerifyPackage takes
 * one entry from an accepted index and the package's raw bytes. It matches their length and
 * SHA-256 before parsing anything, then has the catalog verify the inner signed package and
 * requires its manifest Id and Version to equal the entry's. VerifyIndex is meant to run first,
 * because VerifyPackage trusts whatever entry it is given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Toolbox.Core;

public sealed record CatalogIndex(long Revision, CatalogEntry[] Entries);
public sealed record CatalogEntry(string Id, string Version, long Bytes, string Sha256, string Url);
public sealed record CatalogChannel(string[] PackageHosts);

public sealed class RemoteCatalog(ModuleCatalog packages, CatalogChannel channel)
{
    /// <summary>
    /// A revision equal to minimumRevision passes and anything lower fails: with a minimum of 7,
    /// revision 7 is accepted and revision 6 throws.
    /// </summary>
    public CatalogIndex VerifyIndex(SignedPackage signed, long minimumRevision)
    {
        var index = JsonSerializer.Deserialize<CatalogIndex>(packages.VerifyPayload(signed), LocalJson.Options);
        if (index is null || index.Revision <= 0 || index.Revision < minimumRevision ||
            index.Entries is null || index.Entries.Length > 100)
            throw new InvalidDataException("The catalog version is stale or invalid.");
        // Ids are compared ordinally, so "Pkg" and "pkg" count as different entries, while an
        // exact repeat makes Add return false and throws. Each hash must be exactly 64 hex digits
        // in either case. Each URL's host must be in the channel's host list, compared
        // case-insensitively.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in index.Entries)
            if (entry is null || string.IsNullOrWhiteSpace(entry.Id) || !ids.Add(entry.Id) ||
                !Version.TryParse(entry.Version, out _) || entry.Bytes is <= 0 or > ModuleCatalog.MaximumPackageBytes ||
                entry.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit) || !channel.PackageHosts.Contains(UpdateVerifier.SecureUri(entry.Url).IdnHost, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("The signed catalog contains an invalid package entry.");
        return index;
    }

    public SignedPackage VerifyPackage(CatalogEntry entry, ReadOnlySpan<byte> data)
    {
        // The cheap length check runs before hashing. The comparison ignores case because
        // Convert.ToHexString produces uppercase, while the index may hold lowercase hex.
        if (data.Length != entry.Bytes || !Convert.ToHexString(SHA256.HashData(data)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A catalog package did not match its signed hash.");
        var signed = JsonSerializer.Deserialize<SignedPackage>(data, LocalJson.Options) ?? throw new InvalidDataException("The catalog package is empty.");
        var manifest = packages.Verify(signed);
        // Both comparisons are exact string equality, so "1.0" in the manifest and "1.0.0" in the
        // entry disagree even though both parse as versions.
        if (manifest.Id != entry.Id || manifest.Version != entry.Version)
            throw new InvalidDataException("The package identity or version disagrees with the signed catalog.");
        return signed;
    }
}
