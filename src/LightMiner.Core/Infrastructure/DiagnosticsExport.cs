using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using LightMiner.Core.Mining;
using LightMiner.Core.Models;

namespace LightMiner.Core.Infrastructure;

/// <summary>
/// Writes a diagnostics ZIP that holds no wallet address: the settings (the wallets are never
/// part of them), the recent UI log with every known wallet masked, and an environment summary.
/// </summary>
public static class DiagnosticsExport
{
    public static void Write(string zipPath, AppPaths paths, AppSettings settings, IEnumerable<string> logLines, IEnumerable<string> gpuNames, string programVersion)
    {
        var wallets = settings.Wallets.Select(wallet => wallet.Address).Append(settings.CurrentWallet)
            .Where(address => !string.IsNullOrWhiteSpace(address)).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(address => address.Length).ToList();
        var environment = string.Join(Environment.NewLine,
            $"系统：{RuntimeInformation.OSDescription}",
            $".NET：{RuntimeInformation.FrameworkDescription}",
            $"程序版本：{programVersion}",
            $"已安装内核：{string.Join("，", InstalledKernelService.Scan(paths.MinerDirectory).Select(package => package.DirectoryName))}",
            $"GPU：{string.Join("，", gpuNames)}");

        using var archive = new ZipArchive(File.Create(zipPath), ZipArchiveMode.Create);
        Add(archive, "settings.json", JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
        Add(archive, "ui-log.txt", string.Join(Environment.NewLine, logLines.Select(line => Mask(line, wallets))));
        Add(archive, "environment.txt", environment);
    }

    /// <summary>
    /// Keeps the first and last four characters of a long address so lines stay tellable apart.
    /// </summary>
    private static string Mask(string line, IEnumerable<string> wallets) => wallets.Aggregate(line, (text, address) =>
        text.Replace(address, address.Length > 12 ? $"{address[..4]}****{address[^4..]}" : "****", StringComparison.OrdinalIgnoreCase));

    private static void Add(ZipArchive archive, string name, string content)
    {
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(content);
    }
}
