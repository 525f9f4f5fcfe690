/*
 * Merges the online kernel catalog and the installed packages into one entry per kernel name,
 * matching names regardless of case. Each entry works out whether it is installed, has an update
 * or can be installed.
 */
using LightMiner.Core.Downloads;

namespace LightMiner.Core.Mining;

/// <summary>
/// One kernel in the kernel manager: its online version, its installed versions, or both.
/// </summary>
public sealed class KernelManagerEntry
{
    public required string Name { get; init; }
    public string Profile { get; init; } = string.Empty;
    public MinerCatalogItem? Online { get; init; }
    public required IReadOnlyList<InstalledKernelPackage> InstalledPackages { get; init; }
    public string OnlineVersion => Online?.Version ?? "未知";
    public bool IsInstalled => InstalledPackages.Count > 0;
    /// <summary>
    /// An update exists only when the online version is newer than every installed version. One
    /// installed copy at that version or newer clears it.
    /// </summary>
    public bool HasUpdate => IsInstalled && Online is not null &&
        InstalledPackages.All(package => InstalledKernelService.CompareVersions(Online.Version, package.Version) > 0);
    public bool CanInstall => Online is not null && (!IsInstalled || HasUpdate);

    /// <summary>
    /// Kernels with an update come first, then the rest by name.
    /// </summary>
    public static IReadOnlyList<KernelManagerEntry> Build(IEnumerable<MinerCatalogItem> catalogItems, IEnumerable<InstalledKernelPackage> installedPackages)
    {
        var online = new Dictionary<string, MinerCatalogItem>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first catalog item when a name repeats.
        foreach (var item in catalogItems) online.TryAdd(item.Name, item);
        var installed = installedPackages.ToLookup(package => package.Name, StringComparer.OrdinalIgnoreCase);
        // Names from both sides appear once each, and an installed-only kernel gets an entry
        // without Online. Because true sorts after false, the descending sort puts kernels with
        // updates first.
        return
        [
            .. online.Keys.Concat(installed.Select(group => group.Key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name =>
                {
                    var item = online.GetValueOrDefault(name);
                    // The catalog's spelling of the name wins over the installed one. Installed
                    // packages are sorted newest first by CompareVersions rather than as strings.
                    return new KernelManagerEntry
                    {
                        Name = item?.Name ?? name,
                        Profile = item?.Profile ?? string.Empty,
                        Online = item,
                        InstalledPackages = [.. installed[name].OrderByDescending(package => package.Version, Comparer<string>.Create(InstalledKernelService.CompareVersions))]
                    };
                })
                .OrderByDescending(entry => entry.HasUpdate)
                .ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase)
        ];
    }
}
