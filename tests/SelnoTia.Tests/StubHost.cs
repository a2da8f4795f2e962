using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using SelnoTia.Stubs.Server;

// Tests share the static server addresses of the clients, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoTia.Tests;

/// <summary>The stand-in server app, started once on a free loopback port for all tests.</summary>
public static class StubHost
{
    private static readonly Lazy<string> Started = new(() =>
    {
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.First().TrimEnd('/');
    });

    public static string BaseUrl => Started.Value;

    /// <summary>Keeps the booth's app-data, documents and logs in a temporary home.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "selnotia-tests-" + Environment.ProcessId);
        // The folders must exist: a missing one makes GetFolderPath answer "" (the working folder).
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        Directory.CreateDirectory(Path.Combine(home, "Documents"));
    }
}
