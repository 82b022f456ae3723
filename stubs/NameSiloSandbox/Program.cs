// Stands in for the NameSilo API: starts the sandbox and prints the address the plug-in is pointed at.
using NameSiloSandbox;

WebApplication app = SandboxHost.Build(args);
await app.StartAsync();
foreach (string url in app.Urls)
{
    Console.WriteLine($"NameSilo sandbox API: {url}/api/");
}

await app.WaitForShutdownAsync();
