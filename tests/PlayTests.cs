/*
 * Tests the play page and GameService against the in-process server and a real java process:
 * server status, mod sync, launch options, guarding mods while playing, bans and sync errors. The
 * game directory comes from AppConfig and is shared across tests, and the running game is found
 * through /proc, so these tests need Linux.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia.Headless.XUnit;
using MiveFen.Shared;
using SeltaVo;
using SeltaVo.Services;
using SeltaVo.ViewModels;
using Xunit;

namespace MiveFen.Tests;

public class PlayTests
{
    private static string Game => AppConfig.GameDirectory;
    private static string Mods => Path.Combine(Game, "mods");

    private static async Task<PlayViewModel> PlayPage(string user, Action<string?>? onLoggedOut = null) =>
        new(await TestSetup.LoginAs(user), new UserInfo(user, false), onLoggedOut ?? (_ => { }));

    /// <summary>
    /// Reads each java process's command line from /proc, turning the NUL separators into spaces
    /// and appending its pid for later killing; Single demands exactly one matching game in this
    /// game directory.
    /// </summary>
    private static string GameCommandLine() => Process.GetProcessesByName("java")
        .Select(p => File.ReadAllText($"/proc/{p.Id}/cmdline").Replace('\0', ' ') + "pid=" + p.Id)
        .Single(line => line.Contains("StandInGame.java") && line.Contains(Game));

    [AvaloniaFact]
    public async Task ServerStatusFollowsTheGameServer()
    {
        var play = await PlayPage("oyuncu");
        await TestSetup.Until(() => play.IsServerOnline);
        Assert.Equal(("Çevrimiçi", "Test sunucusu"), (play.ServerStatusText, play.Motd));
        Assert.Matches(@"^\d+ / 20$", play.PlayersText);
        Assert.Matches(@"^\d+ ms$", play.PingText);

        // With the server stopped, a refresh shows offline with dashes for players and ping;
        // finally restarts the server for later tests.
        await TestSetup.Server.StopAsync();
        try
        {
            await play.RefreshStatusCommand.ExecuteAsync(null);
            Assert.Equal((false, "Çevrimdışı", "-", "-"), (play.IsServerOnline, play.ServerStatusText, play.PlayersText, play.PingText));
        }
        finally
        {
            TestSetup.StartServer();
        }
    }

    [AvaloniaFact]
    public async Task PlaySyncsModsStartsTheGameWithTheChosenRamAndGuardsTheMods()
    {
        // Plants a subfolder, a foreign jar, an altered core.jar and files in the pack folders,
        // all of which the sync must remove or restore.
        Directory.CreateDirectory(Path.Combine(Mods, "klasor"));
        File.WriteAllText(Path.Combine(Mods, "yabanci.jar"), "hile");
        File.WriteAllText(Path.Combine(Mods, "core.jar"), "değişmiş");
        foreach (var blocked in new[] { "resourcepacks", "shaderpacks" })
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(Game, blocked)).FullName, "paket.zip"), "x");

        var play = await PlayPage("oyuncu");
        play.RamGb = 3;
        var steps = new List<string>();
        play.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(play.StatusText)) steps.Add(play.StatusText); };
        await play.PlayCommand.ExecuteAsync(null);

        string[] expectedSteps = ["Mod listesi alınıyor...", "Mod indiriliyor: core.jar", "Fabric hazırlanıyor...", "Oturum doğrulanıyor..."];
        // Intersect keeps the order of steps, so the expected steps must appear in this order,
        // other messages aside.
        Assert.Equal(expectedSteps, steps.Intersect(expectedSteps));
        // Only the server's two mods remain, and core.jar holds the server's content again.
        Assert.Equal(["core.jar", "sakura.jar"], Directory.GetFileSystemEntries(Mods).Select(Path.GetFileName).Order());
        Assert.Equal("core mod", File.ReadAllText(Path.Combine(Mods, "core.jar")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Game, "resourcepacks")));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(Game, "shaderpacks")));
        var profile = Path.Combine(Game, "versions", "fabric-loader-0.16.10-1.21.1", "fabric-loader-0.16.10-1.21.1.json");
        Assert.Contains("\"inheritsFrom\":\"1.21.1\"", File.ReadAllText(profile));

        var game = GameCommandLine();
        // RamGb 3 becomes 3 × 1024 = 3072 MB, passed as -Xmx3072M and saved as RamMb, which a new
        // page reads back as 3.
        Assert.Contains("-Xmx3072M", game);
        Assert.Contains($"--username oyuncu --version fabric-loader-0.16.10-1.21.1 --gameDir {Game} " +
                        $"--server {AppConfig.ServerHost} --port {AppConfig.ServerPort} --launcher MiveFen", game);
        Assert.Contains("\"RamMb\": 3072", File.ReadAllText(AppConfig.SettingsFile));
        Assert.Equal(3, (await PlayPage("oyuncu")).RamGb);
        Assert.Equal((true, "Oyun açık, iyi eğlenceler!"), (play.IsGameRunning, play.StatusText));

        File.WriteAllText(Path.Combine(Mods, "sonradan.jar"), "x");
        // A jar dropped into mods while the game runs is removed within three seconds.
        await TestSetup.Until(() => !File.Exists(Path.Combine(Mods, "sonradan.jar")), 3);

        // Waits up to 20 seconds for the game to end by itself, which returns the page to its
        // ready text.
        await TestSetup.Until(() => !play.IsGameRunning, 20);
        Assert.Equal("Oynamaya hazır", play.StatusText);

        await play.PlayCommand.ExecuteAsync(null);
        // Kills the game found through the pid suffix; exit code 137 is 128 plus SIGKILL's 9,
        // reported as an unexpected close.
        Process.GetProcessById(int.Parse(GameCommandLine().Split("pid=")[1])).Kill();
        await TestSetup.Until(() => !play.IsGameRunning);
        Assert.Equal("Oyun beklenmedik şekilde kapandı (kod 137).", play.StatusText);
    }

    [AvaloniaFact]
    public async Task BannedPlayerIsSentBackToLogin()
    {
        string? reason = null;
        var play = await PlayPage("cezali", r => reason = r);
        var admin = await TestSetup.LoginAs("yonetici");
        // The ban lands after the page opened, so only the play attempt can discover it.
        await admin.BanUserAsync((await admin.GetUsersAsync("cezali"))!.Single().Id, "hile");

        // Play reports the ban through the logout callback with its reason and starts no game.
        await play.PlayCommand.ExecuteAsync(null);

        Assert.Equal("Hesabın banlandı: hile", reason);
        Assert.False(play.IsGameRunning);
    }

    [AvaloniaFact]
    public async Task SyncRefusesBadNamesAndCorruptDownloads()
    {
        var game = new GameService(await TestSetup.LoginAs("oyuncu"));
        // Invokes the private SyncModsAsync through reflection with a one-mod manifest, an
        // unobserved progress and no cancellation.
        Task Sync(ModFile mod) => (Task)typeof(GameService)
            .GetMethod("SyncModsAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(game, [new ModpackManifest("1.21.1", "0.16.10", [mod]), new Progress<LaunchProgress>(), CancellationToken.None])!;

        // A file name containing ../ is refused, with the name quoted in the message.
        var bad = await Assert.ThrowsAsync<InvalidOperationException>(() => Sync(new("../kacak.jar", "api/game/mods/core.jar", "", 8)));
        Assert.Equal("Geçersiz mod dosya adı: ../kacak.jar", bad.Message);

        // With this expected hash the download counts as corrupt; no core.jar is left in mods and
        // nothing stays in the temp folder.
        var corrupt = await Assert.ThrowsAsync<InvalidOperationException>(
            () => Sync(new("core.jar", "api/game/mods/core.jar", new string('0', 64), 8)));
        Assert.Equal("core.jar bozuk indi, tekrar dene.", corrupt.Message);
        Assert.False(File.Exists(Path.Combine(Mods, "core.jar")));
        Assert.Empty(Directory.GetFiles(Path.Combine(Game, ".peltaria-tmp")));

        // On another host the session token is not sent, so the stand-in refuses the download there.
        await Assert.ThrowsAsync<HttpRequestException>(() => Sync(new("core.jar", "http://localhost:15080/api/game/mods/core.jar", "", 8)));
    }
}
