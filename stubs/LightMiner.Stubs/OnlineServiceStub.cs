using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace LightMiner.Stubs;

/// <summary>
/// Stand-in for the online service: serves a folder over HTTPS on 127.0.0.1 with a self-signed
/// certificate, written out as PEM so that a client can trust it through SSL_CERT_FILE.
/// </summary>
public static class OnlineServiceStub
{
    public const int DefaultPort = 8443;

    public static string CertificatePath(string folder) => Path.Combine(Path.GetFullPath(folder), "service-cert.pem");

    public static async Task<WebApplication> StartAsync(string folder, int port)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        await File.WriteAllTextAsync(CertificatePath(folder), created.ExportCertificatePem());
        // Reloaded from PFX, so that the TLS stack gets a certificate with a persisted key.
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(folder)),
            ServeUnknownFileTypes = true
        });
        await app.StartAsync();
        return app;
    }
}
