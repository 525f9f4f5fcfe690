namespace LightMiner.Core.Infrastructure;

/// <summary>
/// The base address of the online service (kernel catalog, program update, announcement).
/// </summary>
public static class OnlineService
{
    // The real service address is not known; LIGHTMINER_SERVICE_URL points the program at one.
    private const string PlaceholderAddress = "https://service.lightminer.invalid/";

    public static Uri Resolve(string fileName)
    {
        var configured = Environment.GetEnvironmentVariable("LIGHTMINER_SERVICE_URL");
        var baseAddress = string.IsNullOrWhiteSpace(configured) ? PlaceholderAddress : configured.TrimEnd('/') + "/";
        return new Uri(new Uri(baseAddress), fileName);
    }
}
