using System.Security.Cryptography;
using System.Text;
using LightMiner.Core.Downloads;
using LightMiner.Core.Mining;

namespace LightMiner.Core.Tests;

public class KernelManagerTests : IDisposable
{
    private static readonly byte[] kernelZip = TempFolder.Zip("kernel-1.2/kernel.exe", "kernel-1.2/readme.txt");
    private readonly TempFolder folder = new();
    private string MinerDirectory => Path.Combine(folder.Path, "miners");

    public void Dispose() => folder.Dispose();

    private static MinerCatalogItem Item(string version, byte[] zip) => new()
    {
        Name = "kernel", Profile = "通用", Version = version,
        Url = $"https://service.test/kernel-{version}.zip", Sha256 = Convert.ToHexString(SHA256.HashData(zip))
    };

    private static MinerCatalogService Service(byte[] zip) => new(new HttpClient(new FakeHandler(new()
    {
        ["/kernel-1.2.zip"] = zip,
        ["/kernels.json"] = Encoding.UTF8.GetBytes("""
            {"kernels":[{"name":"kernel","profile":"通用","version":"1.2","url":"https://service.test/kernel-1.2.zip","sha256":"ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789"},
                        {"name":"plain","version":"2.0","url":"http://service.test/plain-2.0.zip","sha256":"ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789"}]}
            """)
    })));

    [Fact]
    public async Task CatalogSkipsABadRecordWithAWarning()
    {
        using var service = Service(kernelZip);

        var result = await service.FetchWithWarningsAsync(new Uri("https://service.test/kernels.json"), CancellationToken.None);

        Assert.Equal("kernel", Assert.Single(result.Items).Name);
        Assert.Contains("plain", Assert.Single(result.Warnings));
    }

    [Fact]
    public async Task InstallReportsProgressAndLeavesTheFolderWithItsExecutable()
    {
        using var service = Service(kernelZip);
        var reports = new List<double>();

        await service.DownloadAndInstallAsync(Item("1.2", kernelZip), MinerDirectory, new SyncProgress(reports.Add), CancellationToken.None);

        Assert.Equal(100, reports[^1]);
        var package = Assert.Single(InstalledKernelService.Scan(MinerDirectory));
        Assert.Equal(("kernel-1.2", "kernel", "1.2"), (package.DirectoryName, package.Name, package.Version));
        Assert.True(File.Exists(Path.Combine(MinerDirectory, "kernel-1.2", "kernel.exe")));
    }

    [Fact]
    public async Task ChecksumMismatchInstallsNothing()
    {
        using var service = Service(kernelZip);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadAndInstallAsync(Item("1.2", [1, 2, 3]), MinerDirectory, new SyncProgress(_ => { }), CancellationToken.None));

        Assert.Empty(InstalledKernelService.Scan(MinerDirectory));
        Assert.False(Directory.Exists(MinerDirectory) && Directory.EnumerateFileSystemEntries(MinerDirectory).Any());
    }

    [Fact]
    public void ImportNeedsAVersionedNameAndAnExecutable()
    {
        var named = Path.Combine(folder.Path, "kernel-1.2.zip");
        File.WriteAllBytes(named, TempFolder.Zip("kernel.exe"));
        var unnamed = Path.Combine(folder.Path, "kernel.zip");
        File.Copy(named, unnamed);
        var empty = Path.Combine(folder.Path, "other-3.0.zip");
        File.WriteAllBytes(empty, TempFolder.Zip("readme.txt"));

        var executable = MinerCatalogService.ImportArchive(named, MinerDirectory, CancellationToken.None);

        Assert.Equal(Path.Combine(MinerDirectory, "kernel-1.2", "kernel.exe"), executable);
        Assert.Contains("版本", Assert.Throws<ArgumentException>(() => MinerCatalogService.ImportArchive(unnamed, MinerDirectory, CancellationToken.None)).Message);
        Assert.Throws<InvalidDataException>(() => MinerCatalogService.ImportArchive(empty, MinerDirectory, CancellationToken.None));
        Assert.Equal(["kernel-1.2"], Directory.GetDirectories(MinerDirectory).Select(Path.GetFileName));
    }

    [Fact]
    public async Task ManualDownloadGivesTheExecutablePath()
    {
        using var service = Service(kernelZip);

        var executable = await service.DownloadAndImportAsync(new Uri("https://service.test/kernel-1.2.zip"), MinerDirectory, new SyncProgress(_ => { }), CancellationToken.None);

        Assert.Equal(Path.Combine(MinerDirectory, "kernel-1.2", "kernel.exe"), executable);
    }

    [Fact]
    public void RemovalLeavesTheOtherVersion()
    {
        foreach (var version in new[] { "1.9", "1.10" })
        {
            Directory.CreateDirectory(Path.Combine(MinerDirectory, "kernel-" + version));
            File.WriteAllText(Path.Combine(MinerDirectory, "kernel-" + version, "kernel.exe"), "");
        }

        InstalledKernelService.Remove(InstalledKernelService.Scan(MinerDirectory).Single(package => package.Version == "1.9"), MinerDirectory);

        Assert.Equal("kernel-1.10", Assert.Single(InstalledKernelService.Scan(MinerDirectory)).DirectoryName);
    }

    [Fact]
    public void BuildPutsUpdatesFirstAndComparesVersionsAsNumbers()
    {
        static InstalledKernelPackage Installed(string name, string version) => new($"{name}-{version}", name, version, "");
        MinerCatalogItem Online(string name, string version) => new() { Name = name, Version = version };

        var entries = KernelManagerEntry.Build(
            [Online("alpha", "1.10"), Online("Zeta", "1.10"), Online("new", "1.0")],
            [Installed("alpha", "1.10"), Installed("zeta", "1.9"), Installed("zeta", "1.2"), Installed("local", "0.1")]);

        Assert.Equal(["Zeta", "alpha", "local", "new"], entries.Select(entry => entry.Name));
        var zeta = entries[0];
        Assert.True(zeta.HasUpdate && zeta.CanInstall);
        Assert.Equal(["1.9", "1.2"], zeta.InstalledPackages.Select(package => package.Version));
        Assert.False(entries[1].HasUpdate || entries[1].CanInstall);
        Assert.False(entries[2].CanInstall);
        Assert.Equal("未知", entries[2].OnlineVersion);
        Assert.True(entries[3].CanInstall && !entries[3].IsInstalled);
    }

    /// <summary>
    /// Reports at once, unlike Progress&lt;T&gt;, which posts them later.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
