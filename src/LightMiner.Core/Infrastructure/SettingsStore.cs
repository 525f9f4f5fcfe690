/*
 * Keeps the settings and the wallet list on disk. Load reads settings.json and, when present, the
 * wallet file, whose wallets and current wallet replace those in the settings. Save writes only
 * the settings JSON. SaveWallets writes the wallet file and changes the settings object only after
 * that write succeeds. ClearPersonalData empties the data folder except for the kernel directory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LightMiner.Core.Models;

namespace LightMiner.Core.Infrastructure;

/// <summary>
/// Loads and saves the settings as JSON in the data folder. The wallets are kept apart in a file
/// protected with DPAPI for the current user.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions jsonOptions = new() { WriteIndented = true };
    private readonly AppPaths paths;

    public SettingsStore(AppPaths paths)
    {
        this.paths = paths;
    }

    public string SettingsPath => Path.Combine(paths.DataDirectory, "settings.json");
    public string WalletPath => Path.Combine(paths.DataDirectory, "wallets.dat");

    public AppSettings Load()
    {
        // A missing file, or one holding JSON null, gives default settings; malformed JSON throws.
        var settings = File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), jsonOptions) ?? new AppSettings()
            : new AppSettings();
        if (File.Exists(WalletPath))
        {
            var content = File.ReadAllBytes(WalletPath);
            // A plain-text fallback file is JSON; anything else is a DPAPI blob.
            var json = content is [(byte)'{', ..] ? content : ProtectedData.Unprotect(content, null, DataProtectionScope.CurrentUser);
            // A wallet file holding JSON null gives no wallets and an empty current wallet.
            var wallets = JsonSerializer.Deserialize<WalletFile>(json, jsonOptions) ?? new WalletFile([], string.Empty);
            settings.Wallets = wallets.Wallets;
            settings.CurrentWallet = wallets.Current;
        }
        return settings;
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(paths.DataDirectory);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, jsonOptions));
    }

    public void SaveWallets(AppSettings settings, IReadOnlyList<WalletRecord> wallets, string current)
    {
        // The spread copies the caller's list into the record before it is serialized.
        var json = JsonSerializer.SerializeToUtf8Bytes(new WalletFile([.. wallets], current), jsonOptions);
        byte[] content;
        try
        {
            content = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException or CryptographicException)
        {
            // Without the fallback setting nothing is written, and the settings keep their old
            // wallets.
            if (!settings.AllowPlaintextFallback)
                throw new InvalidOperationException("无法加密保存钱包。如需继续，可在设置中勾选“允许以明文方式保存钱包”。", exception);
            content = json;
        }
        Directory.CreateDirectory(paths.DataDirectory);
        File.WriteAllBytes(WalletPath, content);
        // Settings change only after the file was written, so a failed write leaves them as they
        // were.
        settings.Wallets = [.. wallets];
        settings.CurrentWallet = current;
    }

    /// <summary>
    /// Deletes everything the program wrote under the data folder but the installed kernels.
    /// </summary>
    public void ClearPersonalData()
    {
        if (!Directory.Exists(paths.DataDirectory)) return;
        var minerDirectory = Path.GetFullPath(paths.MinerDirectory);
        foreach (var directory in Directory.EnumerateDirectories(paths.DataDirectory))
        {
            // Full paths are compared ignoring case, so the kernel folder is kept however its path
            // is written.
            if (!Path.GetFullPath(directory).Equals(minerDirectory, StringComparison.OrdinalIgnoreCase))
                Directory.Delete(directory, true);
        }
        // Files directly in the data folder go too, settings.json and wallets.dat included.
        foreach (var file in Directory.EnumerateFiles(paths.DataDirectory))
            File.Delete(file);
    }

    private sealed record WalletFile(List<WalletRecord> Wallets, string Current);
}
