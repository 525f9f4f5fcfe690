using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using LightMiner.Core.Infrastructure;
using LightMiner.Core.Mining;

namespace LightMiner.Core.Downloads;

/// <summary>
/// The newest online version of one kernel, as kernels.json lists it.
/// </summary>
public sealed class MinerCatalogItem
{
    public string Name { get; init; } = string.Empty;
    public string Profile { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
}

public sealed record MinerCatalogFetchResult(IReadOnlyList<MinerCatalogItem> Items, IReadOnlyList<string> Warnings);

public sealed partial class MinerCatalogService : IDisposable
{
    private readonly HttpClient httpClient;
    private readonly bool ownsClient;

    public MinerCatalogService(HttpClient? httpClient)
    {
        this.httpClient = httpClient ?? new HttpClient();
        ownsClient = httpClient is null;
    }

    public async Task<MinerCatalogFetchResult> FetchWithWarningsAsync(Uri? source, CancellationToken token)
    {
        var catalog = await httpClient.GetFromJsonAsync<CatalogFile>(source ?? OnlineService.Resolve("kernels.json"),
            new JsonSerializerOptions(JsonSerializerDefaults.Web), token) ?? throw new InvalidDataException("内核清单为空。");
        var items = new List<MinerCatalogItem>();
        var warnings = new List<string>();
        foreach (var item in catalog.Kernels ?? [])
        {
            if (string.IsNullOrWhiteSpace(item.Name) || string.IsNullOrWhiteSpace(item.Version))
                warnings.Add($"已跳过缺少名称或版本的内核记录“{item.Name}”。");
            else if (!Uri.TryCreate(item.Url, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
                warnings.Add($"已跳过 {item.Name} {item.Version}：下载地址不是 HTTPS。");
            else if (item.Sha256 is null || !Sha256Text().IsMatch(item.Sha256))
                warnings.Add($"已跳过 {item.Name} {item.Version}：SHA-256 校验码无效。");
            else
                items.Add(item);
        }
        return new MinerCatalogFetchResult(items, warnings);
    }

    /// <summary>
    /// Downloads the kernel's ZIP, checks it against the catalog's SHA-256 and installs it beside
    /// the older versions.
    /// </summary>
    public async Task DownloadAndInstallAsync(MinerCatalogItem item, string minerDirectory, IProgress<double> progress, CancellationToken token)
    {
        var zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await DownloadFileAsync(httpClient, new Uri(item.Url), zipPath, item.Sha256, progress, token);
            Install(zipPath, item.Name, item.Version, minerDirectory, token);
        }
        finally { File.Delete(zipPath); }
    }

    /// <summary>
    /// Installs a local ZIP named after the kernel and its version ("kernel-1.2.zip") and returns
    /// the installed executable's path.
    /// </summary>
    public static string ImportArchive(string zipPath, string minerDirectory, CancellationToken token) =>
        ImportNamed(zipPath, Path.GetFileName(zipPath), minerDirectory, token);

    /// <summary>
    /// Downloads a ZIP from a direct link and imports it as ImportArchive does. There is no
    /// checksum to check it against.
    /// </summary>
    public async Task<string> DownloadAndImportAsync(Uri uri, string minerDirectory, IProgress<double> progress, CancellationToken token)
    {
        var zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            await DownloadFileAsync(httpClient, uri, zipPath, null, progress, token);
            return ImportNamed(zipPath, Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath)), minerDirectory, token);
        }
        finally { File.Delete(zipPath); }
    }

    public void Dispose()
    {
        if (ownsClient) httpClient.Dispose();
    }

    /// <summary>
    /// Streams a download to a file, reporting percent 0–100, and checks its SHA-256 when one is
    /// given. On any failure the file is deleted.
    /// </summary>
    internal static async Task DownloadFileAsync(HttpClient client, Uri uri, string path, string? sha256, IProgress<double> progress, CancellationToken token)
    {
        try
        {
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            var length = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                progress.Report(0);
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    received += read;
                    if (length > 0) progress.Report(Math.Min(100, received * 100.0 / length.Value));
                }
            }
            progress.Report(100);
            if (sha256 is not null)
            {
                await using var downloaded = File.OpenRead(path);
                var actual = Convert.ToHexString(await SHA256.HashDataAsync(downloaded, token));
                if (!actual.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("下载的文件 SHA-256 校验不一致，已丢弃。");
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    private static string ImportNamed(string zipPath, string archiveName, string minerDirectory, CancellationToken token)
    {
        if (!InstalledKernelService.TrySplitName(Path.GetFileNameWithoutExtension(archiveName), out var name, out var version))
            throw new ArgumentException($"无法从文件名“{archiveName}”识别内核名称和版本，请命名为“名称-版本.zip”，例如 kernel-1.2.zip。");
        return Install(zipPath, name, version, minerDirectory, token);
    }

    /// <summary>
    /// Unpacks into a staging folder and moves it into place only when it holds an executable, so
    /// a failed or cancelled install leaves MinerDirectory as it was.
    /// </summary>
    private static string Install(string zipPath, string name, string version, string minerDirectory, CancellationToken token)
    {
        var directoryName = $"{name}-{version}";
        var target = Path.Combine(minerDirectory, directoryName);
        if (Directory.Exists(target)) throw new IOException($"{directoryName} 已安装；如需重新安装，请先删除该版本。");
        // The ".partial" ending keeps the staging folder out of InstalledKernelService.Scan.
        var staging = Path.Combine(minerDirectory, $"~{directoryName}.partial");
        try
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            token.ThrowIfCancellationRequested();
            ZipFile.ExtractToDirectory(zipPath, staging);
            // A ZIP with a single top folder is unpacked from inside that folder.
            var root = Directory.GetFileSystemEntries(staging) is [var only] && Directory.Exists(only) ? only : staging;
            var executable = Directory.EnumerateFiles(root, "*.exe").FirstOrDefault()
                ?? throw new InvalidDataException("ZIP 中没有找到内核程序（.exe），未安装。");
            token.ThrowIfCancellationRequested();
            Directory.Move(root, target);
            return Path.Combine(target, Path.GetFileName(executable));
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    [GeneratedRegex("^[0-9a-fA-F]{64}$")]
    private static partial Regex Sha256Text();

    private sealed record CatalogFile(List<MinerCatalogItem>? Kernels);
}
