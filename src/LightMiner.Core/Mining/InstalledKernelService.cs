using System.Text.RegularExpressions;

namespace LightMiner.Core.Mining;

/// <summary>
/// One installed kernel version: the folder "&lt;name&gt;-&lt;version&gt;" under MinerDirectory.
/// </summary>
public sealed record InstalledKernelPackage(string DirectoryName, string Name, string Version, string DirectoryPath);

public static partial class InstalledKernelService
{
    public static IReadOnlyList<InstalledKernelPackage> Scan(string minerDirectory)
    {
        if (!Directory.Exists(minerDirectory)) return [];
        var packages = new List<InstalledKernelPackage>();
        foreach (var directory in Directory.EnumerateDirectories(minerDirectory))
        {
            var directoryName = Path.GetFileName(directory);
            // Only a folder that holds a kernel program counts as installed.
            if (Directory.EnumerateFiles(directory, "*.exe").Any() && TrySplitName(directoryName, out var name, out var version))
                packages.Add(new InstalledKernelPackage(directoryName, name, version, directory));
        }
        return [.. packages.OrderBy(package => package.DirectoryName, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Deletes that one version folder; other versions stay.
    /// </summary>
    public static void Remove(InstalledKernelPackage package, string minerDirectory) =>
        Directory.Delete(Path.Combine(minerDirectory, package.DirectoryName), true);

    /// <summary>
    /// "t-rex-0.26.8" gives the name "t-rex" and the version "0.26.8".
    /// </summary>
    public static bool TrySplitName(string directoryName, out string name, out string version)
    {
        var match = PackageName().Match(directoryName);
        name = match.Groups["name"].Value;
        version = match.Groups["version"].Value;
        return match.Success;
    }

    /// <summary>
    /// Versions compare as numbers, part by part: 1.10 is newer than 1.9.
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        var leftParts = left.Split('.');
        var rightParts = right.Split('.');
        for (var i = 0; i < Math.Max(leftParts.Length, rightParts.Length); i++)
        {
            var leftPart = i < leftParts.Length && long.TryParse(leftParts[i], out var l) ? l : 0;
            var rightPart = i < rightParts.Length && long.TryParse(rightParts[i], out var r) ? r : 0;
            if (leftPart != rightPart) return leftPart.CompareTo(rightPart);
        }
        return 0;
    }

    [GeneratedRegex(@"^(?<name>.+)-v?(?<version>\d+(\.\d+)*)$")]
    private static partial Regex PackageName();
}
