using System.Net.Sockets;
using System.Security.Cryptography;

namespace LightMiner.Core.Infrastructure;

public static class FailureAdvice
{
    /// <summary>
    /// One short hint for the kind of failure, shown after the error message.
    /// </summary>
    public static string For(Exception exception) => exception switch
    {
        HttpRequestException or SocketException or TimeoutException => "请检查网络连接或代理设置后重试。",
        InvalidDataException or CryptographicException => "文件校验失败或 ZIP 已损坏，请重新下载。",
        UnauthorizedAccessException => "没有写入权限，请检查数据目录的访问权限。",
        IOException => "文件可能正被占用或被杀毒软件拦截，请停止挖矿或添加安全中心排除项后重试。",
        _ => "请稍后重试。"
    };
}
