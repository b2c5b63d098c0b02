/*
 * Exercises the login flow and session lifecycle through MainWindowViewModel and ApiClient against
 * the in-process server. Each test clears the saved token first, so the main window starts on the
 * login view; a login moves it to the shell, and a token saved in the settings file decides
 * whether a later window skips login. The last tests cover link opening and the errors ApiClient
 * raises.
 */
using System.Net;
using Avalonia.Headless.XUnit;
using SeltaVo;
using SeltaVo.Services;
using SeltaVo.ViewModels;
using Xunit;

namespace MiveFen.Tests;

public class LoginTests
{
    private static LoginViewModel FreshLogin(out MainWindowViewModel main)
    {
        // Without a saved token a new main window opens on the login view, which the IsType check
        // below requires.
        SettingsService.Current.Token = null;
        main = new MainWindowViewModel();
        return Assert.IsType<LoginViewModel>(main.CurrentView);
    }

    [AvaloniaFact]
    public async Task LoginShowsMessagesThenOpensTheShell()
    {
        var login = FreshLogin(out var main);

        await login.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Kullanıcı adı ve şifre gerekli.", login.ErrorMessage);

        login.Username = "oyuncu";
        login.Password = "yanlis";
        await login.SubmitCommand.ExecuteAsync(null);
        Assert.Equal("Kullanıcı adı veya şifre hatalı.", login.ErrorMessage);

        login.Password = "oyuncu123";
        await login.SubmitCommand.ExecuteAsync(null);
        var shell = Assert.IsType<ShellViewModel>(main.CurrentView);
        // The shell shows the username, its upper-cased first letter and the role text for a
        // non-admin.
        Assert.Equal(("oyuncu", "O", "Oyuncu"), (shell.User.Username, shell.Initial, shell.RoleText));
    }

    [AvaloniaFact]
    public async Task RememberedSessionOpensTheShellUntilTheServerDropsIt()
    {
        var login = FreshLogin(out _);
        (login.Username, login.Password, login.RememberMe) = ("oyuncu", "oyuncu123", true);
        await login.SubmitCommand.ExecuteAsync(null);
        // With RememberMe set the token is kept in the settings and written to the settings file
        // on disk.
        var token = SettingsService.Current.Token!;
        Assert.Contains(token, File.ReadAllText(AppConfig.SettingsFile));

        var next = new MainWindowViewModel();
        // A new window restores the saved session asynchronously, so the test polls instead of
        // checking at once.
        await TestSetup.Until(() => next.CurrentView is ShellViewModel);

        // Once the token is logged out on the server, the next window lands on login with the
        // expired message and the saved token cleared.
        await new ApiClient { Token = token }.LogoutAsync();
        var afterLogout = new MainWindowViewModel();
        await TestSetup.Until(() => afterLogout.CurrentView is LoginViewModel);
        Assert.Equal("Oturumun sona erdi, tekrar giriş yap.", ((LoginViewModel)afterLogout.CurrentView).ErrorMessage);
        Assert.Null(SettingsService.Current.Token);

        login = FreshLogin(out _);
        (login.Username, login.Password, login.RememberMe) = ("oyuncu", "oyuncu123", false);
        await login.SubmitCommand.ExecuteAsync(null);
        Assert.Null(SettingsService.Current.Token);
        Assert.Equal("oyuncu", FreshLogin(out _).Username);
    }

    [AvaloniaFact]
    public async Task LogoutEndsTheServerSession()
    {
        var login = FreshLogin(out var main);
        (login.Username, login.Password) = ("oyuncu", "oyuncu123");
        await login.SubmitCommand.ExecuteAsync(null);
        var token = SettingsService.Current.Token;

        await ((ShellViewModel)main.CurrentView).LogoutCommand.ExecuteAsync(null);

        Assert.IsType<LoginViewModel>(main.CurrentView);
        // The old token is refused with 401 after logout, so the shell's logout also ended the
        // session on the server.
        var ex = await Assert.ThrowsAsync<ApiException>(() => new ApiClient { Token = token }.CheckSessionAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, ex.Status);
    }

    [AvaloniaFact]
    public async Task LinksOpenAppConfigAddresses()
    {
        // a stand-in xdg-open records what the launcher asks the desktop to open
        var bin = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(bin, "opened.txt");
        // The script appends its first argument to opened.txt; the mode makes it executable for
        // everyone and writable only by its owner.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> {opened}\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the temp directory first on PATH makes xdg-open resolve to the script; PATH is
        // restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var login = FreshLogin(out _);
            login.OpenRegisterCommand.Execute(null);
            var shell = new ShellViewModel(new ApiClient(), new("oyuncu", false), _ => { });
            shell.OpenWebsiteCommand.Execute(null);
            shell.OpenDiscordCommand.Execute(null);

            string[] expected = [AppConfig.RegisterUrl, AppConfig.WebsiteUrl, AppConfig.DiscordUrl];
            // The three openings may finish in any order, so the test waits for three lines and
            // compares sorted lists.
            await TestSetup.Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3);
            Assert.Equal(expected.Order(), File.ReadAllLines(opened).Order());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [AvaloniaFact]
    public async Task ApiClientErrors()
    {
        var api = new ApiClient { Token = "bilinmeyen" };
        var expired = await Assert.ThrowsAsync<ApiException>(api.CheckSessionAsync);
        Assert.True(expired.IsSessionExpired);

        var admin = await TestSetup.LoginAs("yonetici");
        var users = await admin.GetUsersAsync("yasakli");
        await admin.BanUserAsync(users!.Single().Id, "hile");
        var banned = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().LoginAsync("yasakli", "yasakli123"));
        // A banned login fails with 403, is still flagged as an expired session, and carries the
        // ban reason in its message.
        Assert.Equal((HttpStatusCode.Forbidden, true, "Hesabın banlandı: hile"), (banned.Status, banned.IsSessionExpired, banned.Message));

        ApiException? tooMany = null;
        // Wrong passwords are retried, at most six times, until the server answers 429; the
        // failed-login record is then cleared under the state lock so later tests start without
        // those failures.
        for (var i = 0; i < 6 && tooMany?.Status != HttpStatusCode.TooManyRequests; i++)
            tooMany = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().LoginAsync("oyuncu", "yanlis"));
        Assert.Equal("Çok fazla deneme yaptın, bir dakika bekle.", tooMany!.Message);
        lock (TestSetup.State) TestSetup.State.FailedLogins.Clear();

        // With the server stopped the client reports its connection message and no status; finally
        // restarts the server for the tests that follow.
        await TestSetup.Server.StopAsync();
        try
        {
            var down = await Assert.ThrowsAsync<ApiException>(() => new ApiClient().LoginAsync("oyuncu", "oyuncu123"));
            Assert.Equal(("Launcher sunucusuna bağlanılamadı. İnternet bağlantını kontrol et.", null), (down.Message, down.Status));
        }
        finally
        {
            TestSetup.StartServer();
        }
    }
}
