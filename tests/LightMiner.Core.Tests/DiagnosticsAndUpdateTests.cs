using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LightMiner.Core.Downloads;
using LightMiner.Core.Infrastructure;
using LightMiner.Core.Models;

namespace LightMiner.Core.Tests;

public class DiagnosticsAndUpdateTests : IDisposable
{
    private static readonly byte[] installer = Encoding.UTF8.GetBytes("installer");
    private readonly TempFolder folder = new();

    public void Dispose() => folder.Dispose();

    private static UpdateService Service(string updateJson, string announcementJson = "{}") => new(new HttpClient(new FakeHandler(new()
    {
        ["/update.json"] = Encoding.UTF8.GetBytes(updateJson),
        ["/announcement.json"] = Encoding.UTF8.GetBytes(announcementJson),
        ["/setup-2.0.0.exe"] = installer
    })));

    [Fact]
    public void DiagnosticsZipMasksWalletsInTheLog()
    {
        var paths = new AppPaths(folder.Path);
        var settings = new AppSettings { Wallets = [new() { Address = "0xAbCdEf0123456789AbCdEf" }], CurrentWallet = "shortwallet" };
        var zipPath = Path.Combine(folder.Path, "diagnostics.zip");

        DiagnosticsExport.Write(zipPath, paths, settings, ["开始挖矿：钱包 0xabcdef0123456789abcdef", "当前钱包 shortwallet"], ["RTX 3060"], "1.0.0");

        using var archive = ZipFile.OpenRead(zipPath);
        var texts = archive.Entries.ToDictionary(entry => entry.Name, entry => new StreamReader(entry.Open()).ReadToEnd());
        Assert.Equal("开始挖矿：钱包 0xAb****CdEf" + Environment.NewLine + "当前钱包 ****", texts["ui-log.txt"]);
        Assert.Contains("RTX 3060", texts["environment.txt"]);
        Assert.All(texts.Values, text => Assert.DoesNotContain("0123456789", text, StringComparison.OrdinalIgnoreCase));
        Assert.All(texts.Values, text => Assert.DoesNotContain("shortwallet", text));
    }

    [Fact]
    public void ClearingPersonalDataKeepsTheInstalledKernels()
    {
        var paths = new AppPaths(folder.Path);
        var store = new SettingsStore(paths);
        store.Save(new AppSettings());
        Directory.CreateDirectory(Path.Combine(folder.Path, "cache"));
        Directory.CreateDirectory(Path.Combine(paths.MinerDirectory, "kernel-1.2"));

        store.ClearPersonalData();

        Assert.Equal([paths.MinerDirectory], Directory.GetFileSystemEntries(folder.Path));
        Assert.True(Directory.Exists(Path.Combine(paths.MinerDirectory, "kernel-1.2")));
    }

    [Theory]
    [InlineData("1.9.0", true)]
    [InlineData("2.0.0", false)]
    [InlineData("2.1", false)]
    public async Task OnlyANewerVersionIsAnUpdate(string running, bool offered)
    {
        var update = await Service("""{"version":"2.0.0","url":"https://service.test/setup-2.0.0.exe","sha256":""}""")
            .CheckAsync(Version.Parse(running), CancellationToken.None);

        Assert.Equal(offered, update is not null);
    }

    [Fact]
    public async Task InstallerIsCheckedAndAMismatchLeavesNoFile()
    {
        var good = new UpdateInfo("2.0.0", "https://service.test/setup-2.0.0.exe", Convert.ToHexString(SHA256.HashData(installer)));
        var service = Service("{}");

        var path = await service.DownloadInstallerAsync(good, folder.Path, new Progress<double>(), CancellationToken.None);
        Assert.Equal(installer, File.ReadAllBytes(path));
        File.Delete(path);

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.DownloadInstallerAsync(good with { Sha256 = new string('0', 64) }, folder.Path, new Progress<double>(), CancellationToken.None));
        Assert.Empty(Directory.GetFileSystemEntries(folder.Path));
    }

    [Fact]
    public async Task AnnouncementIsReadAndEmptyContentIsNone()
    {
        Assert.Equal("维护通知", await Service("{}", """{"content":"维护通知"}""").ReadAnnouncementAsync(CancellationToken.None));
        Assert.Null(await Service("{}", """{"content":""}""").ReadAnnouncementAsync(CancellationToken.None));
    }
}
