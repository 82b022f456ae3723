// Stands in for the NameSilo API: the HTTPS host, its self-signed certificate, and the one route.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NameSiloSandbox;

/// <summary>Builds the sandbox: HTTPS on the address from --urls or its settings, answering <c>GET /api/{operation}</c>.</summary>
public static class SandboxHost
{
    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(
            new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        SandboxSettings settings = builder.Configuration.GetSection("Sandbox").Get<SandboxSettings>() ?? new();

        X509Certificate2 certificate = CreateCertificate();
        // The public PEM is what a client trusts: the example through SSL_CERT_FILE, the tests directly.
        File.WriteAllText(settings.CertificateFile, certificate.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.Services.AddSingleton(new SandboxAccount(settings, TimeProvider.System));

        WebApplication app = builder.Build();
        app.MapGet("/api/{operation}", (string operation, HttpRequest request, SandboxAccount account) =>
        {
            Dictionary<string, string> query = request.Query.ToDictionary(
                pair => pair.Key, pair => pair.Value.ToString(), StringComparer.Ordinal);
            return Results.Text(account.Answer(operation, query).ToJsonString(), "application/json");
        });
        return app;
    }

    /// <summary>A certificate for 127.0.0.1 and localhost, made afresh at each start.</summary>
    private static X509Certificate2 CreateCertificate()
    {
        using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        CertificateRequest request = new("CN=NameSilo sandbox", key, HashAlgorithmName.SHA256);
        SubjectAlternativeNameBuilder names = new();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));
    }
}
