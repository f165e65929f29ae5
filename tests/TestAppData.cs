using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Xunit;

// The program's services keep their files under the user's application data folder, which is one
// folder for the whole process, so tests that touch it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalsaTia.Professional.Tests;

internal static class TestAppData
{
    /// <summary>A fresh folder for one test's files; the caller deletes it.</summary>
    internal static string CreateFolder() => Directory.CreateTempSubdirectory("zalsatia-tests-").FullName;

    internal static string CreateFile(string folder, string relativePath, string content = "x")
    {
        var path = Path.Combine(folder, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Serves the handler on a free loopback port until disposed; the base address ends with "/".
    /// </summary>
    internal static async Task<(WebApplication Server, Uri BaseUri)> ServeAsync(RequestDelegate handler)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(options => options.Listen(System.Net.IPAddress.Loopback, 0));
        var server = builder.Build();
        server.Run(handler);
        await server.StartAsync();
        return (server, new Uri(server.Urls.First() + "/"));
    }

    /// <summary>
    /// Points the application data folder (XDG_CONFIG_HOME on Linux) at a folder of the test run,
    /// before any test reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolder()
    {
        var folder = Directory.CreateTempSubdirectory("zalsatia-appdata-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, recursive: true);
    }
}
