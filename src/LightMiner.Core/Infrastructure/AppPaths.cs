namespace LightMiner.Core.Infrastructure;

public sealed class AppPaths
{
    /// <summary>
    /// Any folder can be the data root, so tests and trial runs use a temporary one.
    /// </summary>
    public AppPaths(string dataDirectory)
    {
        DataDirectory = dataDirectory;
    }

    public static AppPaths ForCurrentUser() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QFminer"));

    public string DataDirectory { get; }
    public string MinerDirectory => Path.Combine(DataDirectory, "miners");
    public string InstallDirectory => AppContext.BaseDirectory;
}
