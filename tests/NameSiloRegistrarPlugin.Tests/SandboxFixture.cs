using System.Security.Cryptography.X509Certificates;
using Hostpanel.Sdk.Plugins.Registrar;
using Microsoft.AspNetCore.Builder;
using NameSiloSandbox;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Tests;

/// <summary>
/// The NameSilo stand-in started in-process on a free port, and the plug-in as the panel builds it,
/// pointed at it in test mode through a transport that trusts exactly the stand-in's certificate.
/// </summary>
public sealed class SandboxFixture : IAsyncLifetime
{
    private readonly string _pem = Path.Combine(Path.GetTempPath(), $"sandbox-{Guid.NewGuid():N}.pem");
    private WebApplication? _app;

    public NameSiloRegistrarPlugin Plugin { get; private set; } = null!;

    public RegistrarConnection Connection { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        _app = SandboxHost.Build(["--urls", "https://127.0.0.1:0", "--Sandbox:CertificateFile", _pem]);
        await _app.StartAsync();
        X509Certificate2 certificate = X509Certificate2.CreateFromPem(await File.ReadAllTextAsync(_pem));
        SocketsHttpHandler handler = new()
        {
            SslOptions =
            {
                CertificateChainPolicy = new X509ChainPolicy
                {
                    TrustMode = X509ChainTrustMode.CustomRootTrust,
                    CustomTrustStore = { certificate },
                    RevocationMode = X509RevocationMode.NoCheck,
                },
            },
        };
        Plugin = Plugins.Create(new TestTransport(handler));
        Connection = new("sandbox-key", _app.Urls.Single() + "/api/", TestMode: true);
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }

        File.Delete(_pem);
    }
}
