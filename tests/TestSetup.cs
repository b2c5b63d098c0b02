using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MiveFen.Tests.TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MiveFen.Tests;

public static class TestSetup
{
    public static readonly string Home = Directory.CreateTempSubdirectory("mivefen-test").FullName;

    [ModuleInitializer]
    internal static void Init()
    {
        // the launcher's game folder and settings follow the application-data folder
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SeltaVo.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs the UI loop until the condition holds (or fails after the timeout).</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
    }
}
