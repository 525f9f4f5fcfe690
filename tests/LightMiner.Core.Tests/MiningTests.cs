using System.Collections.Concurrent;
using LightMiner.Core.Mining;

namespace LightMiner.Core.Tests;

public class MiningTests : IDisposable
{
    private readonly TempFolder folder = new();

    public void Dispose() => folder.Dispose();

    private InstalledKernelPackage Install(string directoryName, string executable, string? script = null)
    {
        var directory = Directory.CreateDirectory(Path.Combine(folder.Path, directoryName)).FullName;
        var path = Path.Combine(directory, executable);
        if (script is null) File.Copy(Path.Combine(AppContext.BaseDirectory, "kernel", executable), path);
        else File.WriteAllText(path, script);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return Assert.Single(InstalledKernelService.Scan(folder.Path), package => package.DirectoryName == directoryName);
    }

    [Fact]
    public async Task StandInKernelRunsWithItsArgumentsFilledInUntilStopped()
    {
        var definitions = MiningDefinitions.Load();
        var package = Install("lolminer-1.98", "lolMiner.exe");
        var coin = definitions.Coins.Single(coin => coin.Name == "ETC");
        var arguments = definitions.KernelFor(package).FillArguments(coin.Algorithm, coin.Pools[0], "0xWALLET", "rig1");
        var runner = new KernelProcessRunner();
        var lines = new ConcurrentQueue<string>();
        var exited = new TaskCompletionSource<int>();
        runner.LineReceived += (line, _) => lines.Enqueue(line);
        runner.Exited += code => exited.TrySetResult(code);

        runner.Start(package, definitions.KernelFor(package), arguments);
        Assert.Throws<InvalidOperationException>(() => runner.Start(package, definitions.KernelFor(package), arguments));
        for (var wait = 0; wait < 100 && !lines.Any(line => line.Contains("accepted")); wait++) await Task.Delay(100);
        await runner.StopAsync();

        Assert.Contains("stand-in kernel started with: --algo etchash --pool etc.2miners.com:1010 --user 0xWALLET.rig1", lines);
        Assert.Contains(lines, line => line.Contains("share accepted"));
        Assert.True(exited.Task.IsCompleted);
        Assert.False(runner.IsRunning);
    }

    [Fact]
    public async Task KernelThatEndsByItselfIsReportedWithItsCode()
    {
        var package = Install("quick-1.0", "quick.exe", "#!/bin/sh\necho failing >&2\nexit 3\n");
        var runner = new KernelProcessRunner();
        var warnings = new ConcurrentQueue<string>();
        var exited = new TaskCompletionSource<int>();
        runner.LineReceived += (line, severity) => { if (severity == MinerLogSeverity.Warning) warnings.Enqueue(line); };
        runner.Exited += code => exited.TrySetResult(code);

        runner.Start(package, new KernelDefinition("quick", "quick.exe", ""), "");

        Assert.Equal(3, await exited.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(["failing"], warnings);
    }

    [Fact]
    public void PackageWithoutKernelDefinitionIsRefused()
    {
        var package = Install("unknown-2.0", "unknown.exe", "");

        var error = Assert.Throws<InvalidOperationException>(() => MiningDefinitions.Load().KernelFor(package));

        Assert.Contains("unknown-2.0", error.Message);
    }
}
