/*
 * Sets up the shared test environment at module load: a temporary home for configuration,
 * environment variables pointing the launcher at a local server, and that server, seeded with six
 * players and one admin. Parallelization is disabled for the whole assembly, so tests use this
 * server and its state one at a time; Until pumps the Avalonia UI loop while polling.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MiveFen.StandIn;
using SeltaVo.Services;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MiveFen.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiveFen.Tests;

/// <summary>Points the launcher at a temporary home and at the backend stand-in, run in-process.</summary>
public static class TestSetup
{
    public static readonly string Home = Directory.CreateTempSubdirectory("mivefen-test").FullName;
    public static readonly string ServerMods = Directory.CreateDirectory(Path.Combine(Home, "server-mods")).FullName;
    public static WebApplication Server = null!;
    /// <summary>
    /// Resolved from the current Server on each read, so after StartServer rebuilds it this returns
    /// the new server's state.
    /// </summary>
    public static State State => Server.Services.GetRequiredService<State>();
    /// <summary>A request to this path is answered a second late.</summary>
    public static string? SlowPath;

    /// <summary>
    /// ModuleInitializer runs this once when the test assembly loads, before any test.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        Environment.SetEnvironmentVariable("MIVEFEN_API_URL", "http://127.0.0.1:15080/");
        Environment.SetEnvironmentVariable("MIVEFEN_SERVER_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("MIVEFEN_FABRIC_META_URL", "http://127.0.0.1:15080/fabric/");
        Environment.SetEnvironmentVariable("MIVEFEN_GAME_SECONDS", "4");
        File.WriteAllText(Path.Combine(ServerMods, "core.jar"), "core mod");
        File.WriteAllText(Path.Combine(ServerMods, "sakura.jar"), "sakura mod");
        StartServer();
    }

    public static void StartServer()
    {
        string[] args = ["--port", "15080", "--mods", ServerMods, "--motd", "Test sunucusu", "--max-players", "20"];
        // Every seeded user's password is the name plus 123, the pattern LoginAs relies on.
        foreach (var name in new[] { "oyuncu", "kurban", "hwidli", "silinecek", "yasakli", "cezali" })
            args = [.. args, "--user", name + ":" + name + "123"];
        Server = StandInServer.Build([.. args, "--admin", "yonetici:yonetici123"]);
        // Added before StartAsync so it sits in the pipeline; a request whose path equals SlowPath
        // waits one second before passing on.
        Server.Use(async (context, next) =>
        {
            if (context.Request.Path == SlowPath) await Task.Delay(1000);
            await next();
        });
        // Blocks on startup because the module initializer cannot await.
        Server.StartAsync().GetAwaiter().GetResult();
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SeltaVo.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static async Task<ApiClient> LoginAs(string name)
    {
        var api = new ApiClient();
        api.Token = (await api.LoginAsync(name, name + "123"))!.Token;
        return api;
    }

    /// <summary>Runs the UI loop until the condition holds (or fails after the timeout).</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            // Each pass sleeps 25 ms and runs pending UI jobs, so view-model work posted to the
            // dispatcher progresses; a false condition past the deadline fails the test.
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
