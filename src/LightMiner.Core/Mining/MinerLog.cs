namespace LightMiner.Core.Mining;

public enum MinerLogSeverity
{
    Info,
    Warning,
    Error
}

/// <summary>
/// One line of the main window's log.
/// </summary>
public sealed record MinerLogEntry(DateTime Time, MinerLogSeverity Severity, string Message)
{
    // Only warnings and errors carry a severity word, so ordinary kernel output stays short.
    public string DisplayText => Severity switch
    {
        MinerLogSeverity.Warning => $"{Time:HH:mm:ss} [警告] {Message}",
        MinerLogSeverity.Error => $"{Time:HH:mm:ss} [错误] {Message}",
        _ => $"{Time:HH:mm:ss} {Message}"
    };
}
