using System.Net.Http.Json;
using System.Text.Json;
using LightMiner.Core.Infrastructure;

namespace LightMiner.Core.Downloads;

public sealed record UpdateInfo(string Version, string Url, string Sha256);

/// <summary>
/// Reads the program update and the announcement from the online service.
/// </summary>
public sealed class UpdateService
{
    private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient httpClient;

    public UpdateService(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    /// <summary>
    /// The update, or null when update.json offers no version newer than the running one.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(Version currentVersion, CancellationToken token)
    {
        var update = await httpClient.GetFromJsonAsync<UpdateInfo>(OnlineService.Resolve("update.json"), jsonOptions, token);
        return update is not null && Version.TryParse(update.Version, out var offered) && offered > currentVersion ? update : null;
    }

    /// <summary>
    /// Downloads the installer into the data folder and returns its path. A checksum mismatch
    /// leaves no file.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(UpdateInfo update, string dataDirectory, IProgress<double> progress, CancellationToken token)
    {
        var uri = new Uri(update.Url);
        var fileName = Path.GetFileName(uri.AbsolutePath);
        var path = Path.Combine(dataDirectory, string.IsNullOrEmpty(fileName) ? "QFminer-setup.exe" : fileName);
        Directory.CreateDirectory(dataDirectory);
        await MinerCatalogService.DownloadFileAsync(httpClient, uri, path, update.Sha256, progress, token);
        return path;
    }

    /// <summary>
    /// The announcement's text, or null when there is none.
    /// </summary>
    public async Task<string?> ReadAnnouncementAsync(CancellationToken token)
    {
        var announcement = await httpClient.GetFromJsonAsync<Announcement>(OnlineService.Resolve("announcement.json"), jsonOptions, token);
        return string.IsNullOrWhiteSpace(announcement?.Content) ? null : announcement.Content;
    }

    private sealed record Announcement(string? Content);
}
