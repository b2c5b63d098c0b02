/*
 * Drives the admin panel view model against the in-process test server: listing, search, details,
 * account actions, HWID bans and session handling. Players first log in over raw HTTP so the
 * server records their device, then a panel opens as yonetici, and each test waits on the UI loop
 * for the panel's asynchronous loads before asserting.
 */
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using MiveFen.Shared;
using SeltaVo;
using SeltaVo.Services;
using SeltaVo.ViewModels;
using Xunit;

namespace MiveFen.Tests;

public class AdminTests
{
    /// <summary>
    /// A 64-character device id, the length the HWID check demands; kurban and hwidli both log in
    /// with it, so the two accounts share one device.
    /// </summary>
    private static readonly string Device = new('d', 64);

    /// <summary>
    /// Logs in with a plain HttpClient so the hwid is sent both in the X-Hwid header and in the
    /// body; the password follows the seeded name plus 123 pattern.
    /// </summary>
    private static async Task LoginFrom(string name, string hwid)
    {
        using var http = new HttpClient { BaseAddress = new Uri(AppConfig.ApiBaseUrl) };
        http.DefaultRequestHeaders.Add("X-Hwid", hwid);
        (await http.PostAsJsonAsync("api/auth/login", new LoginRequest(name, name + "123", hwid))).EnsureSuccessStatusCode();
    }

    private static async Task<AdminViewModel> Panel(Action<string>? onLoggedOut = null, string user = "yonetici")
    {
        var admin = new AdminViewModel(await TestSetup.LoginAs(user), onLoggedOut ?? (_ => { }));
        // Waits for either users or a message, so a panel whose load ends in an error, as for a
        // non-admin, still returns instead of timing out.
        await TestSetup.Until(() => admin.Users.Count > 0 || admin.Message is not null);
        return admin;
    }

    private static async Task Select(AdminViewModel admin, string name)
    {
        admin.SelectedUser = admin.Users.Single(u => u.Username == name);
        await TestSetup.Until(() => admin.Detail?.Username == name);
    }

    [AvaloniaFact]
    public async Task PlayersShowsCountsSearchAndDetails()
    {
        await LoginFrom("kurban", Device);
        await LoginFrom("hwidli", Device);
        var admin = await Panel();
        Assert.Equal(TestSetup.State.Accounts.Count, admin.Stats!.TotalUsers);
        Assert.Equal(TestSetup.State.Accounts.Count, admin.Users.Count);

        // Each pair is a search term and the sorted, comma-joined names it must yield; the first
        // 20 characters of the shared device id match both players.
        foreach (var (search, expected) in new[] { ("kurb", "kurban"), ("hwidli@example", "hwidli"), (Device[..20], "hwidli,kurban") })
        {
            admin.SearchText = search;
            await TestSetup.Until(() => string.Join(",", admin.Users.Select(u => u.Username).Order()) == expected);
        }

        // The details of a player picked before come late and must not replace those of the one picked now.
        var hwidli = admin.Users.Single(u => u.Username == "hwidli");
        // Delays only the detail request for hwidli by one second, so its reply lands after
        // kurban's.
        TestSetup.SlowPath = "/api/admin/users/" + hwidli.Id;
        admin.SelectedUser = hwidli;
        await Select(admin, "kurban");
        // Waiting 1.5 seconds outlasts that delay, so the stale reply has arrived before the
        // assertions run.
        var late = DateTime.UtcNow.AddSeconds(1.5);
        await TestSetup.Until(() => DateTime.UtcNow > late);
        TestSetup.SlowPath = null;
        Assert.Equal("kurban", admin.Detail!.Username);
        var device = Assert.Single(admin.Detail!.Hwids);
        Assert.Equal((Device, false, "hwidli"), (device.Hwid, device.IsBanned, string.Join(",", device.Accounts)));
        Assert.Equal(("kurban@example.com", "127.0.0.1"), (admin.Detail.Email, admin.Detail.LastIp));
    }

    [AvaloniaFact]
    public async Task ActionsOnTheSelectedPlayer()
    {
        await LoginFrom("kurban", Device);
        var admin = await Panel();
        await Select(admin, "kurban");

        admin.BanReason = "küfür";
        await admin.BanCommand.ExecuteAsync(null);
        Assert.Equal(("kurban hesabı banlandı.", true, "küfür"), (admin.Message, admin.Detail!.IsBanned, admin.Detail.BanReason));
        Assert.Equal(TestSetup.State.Accounts.Count(a => a.IsBanned), admin.Stats!.BannedUsers);
        Assert.True(admin.Users.Single(u => u.Username == "kurban").IsBanned);

        await admin.UnbanCommand.ExecuteAsync(null);
        Assert.Equal(("kurban hesabının banı kaldırıldı.", false), (admin.Message, admin.Detail!.IsBanned));

        await admin.ToggleAdminCommand.ExecuteAsync(null);
        Assert.Equal(("kurban artık admin.", true, "Adminliği Al"), (admin.Message, admin.Detail!.IsAdmin, admin.AdminToggleText));
        await admin.ToggleAdminCommand.ExecuteAsync(null);
        Assert.Equal(("kurban artık admin değil.", false), (admin.Message, admin.Detail!.IsAdmin));

        // An HWID ban also bans the account and every device in its detail, and adds a list entry
        // whose meta names the admin who made it.
        await admin.HwidBanCommand.ExecuteAsync(null);
        Assert.Equal("kurban ve tüm cihazları HWID banlandı.", admin.Message);
        Assert.True(admin.Detail!.IsBanned && admin.Detail.Hwids.Single().IsBanned);
        Assert.Contains(admin.HwidBans, b => b.Hwid == Device && b.Meta.Contains("yonetici tarafından"));

        await Select(admin, "silinecek");
        // Deleting takes two clicks: the first only changes DeleteText and keeps the user; the
        // second deletes, resets the text and clears the detail.
        await admin.DeleteCommand.ExecuteAsync(null);
        Assert.Equal("Emin misin? Tekrar tıkla", admin.DeleteText);
        Assert.Contains(admin.Users, u => u.Username == "silinecek");
        await admin.DeleteCommand.ExecuteAsync(null);
        Assert.Equal(("silinecek silindi.", "Hesabı Sil", false), (admin.Message, admin.DeleteText, admin.HasDetail));
        Assert.DoesNotContain(admin.Users, u => u.Username == "silinecek");
    }

    [AvaloniaFact]
    public async Task HwidBansAddListAndRemove()
    {
        // hwidli logs in from a second device id so the ban added below lists it as that device's
        // account.
        await LoginFrom("hwidli", new string('e', 64));
        var admin = await Panel();

        admin.NewBanHwid = "kisa";
        await admin.AddHwidBanCommand.ExecuteAsync(null);
        Assert.Equal(("HWID 64 karakterlik bir hex dizisi olmalı.", true), (admin.Message, admin.MessageIsError));

        (admin.NewBanHwid, admin.NewBanReason) = (new string('E', 64), "çoklu hesap");
        await admin.AddHwidBanCommand.ExecuteAsync(null);
        Assert.Equal(("HWID banlandı.", false, ""), (admin.Message, admin.MessageIsError, admin.NewBanHwid));
        var ban = admin.HwidBans.Single(b => b.Hwid == new string('e', 64));
        Assert.Equal(("çoklu hesap", "hwidli"), (ban.Reason, ban.Accounts));
        Assert.StartsWith("  —  yonetici tarafından, ", ban.Meta);

        await ban.RemoveCommand.ExecuteAsync(null);
        Assert.Equal("HWID banı kaldırıldı.", admin.Message);
        Assert.DoesNotContain(admin.HwidBans, b => b.Hwid == ban.Hwid);
    }

    [AvaloniaFact]
    public async Task LostSessionLogsOutWhileForbiddenShowsItsMessage()
    {
        // oyuncu is no admin, so the panel's requests are refused; the callback fails the test if
        // that refusal logs the user out instead of showing a message.
        var player = await Panel(_ => Assert.Fail("a 403 must not log out"), user: "oyuncu");
        Assert.Equal(("Bu işlem için yetkin yok.", true), (player.Message, player.MessageIsError));

        string? reason = null;
        var api = await TestSetup.LoginAs("yonetici");
        var admin = new AdminViewModel(api, r => reason = r);
        await TestSetup.Until(() => admin.Stats is not null);
        // Ends the session on the server through a separate client holding the same token, so the
        // panel's next refresh finds it expired and reports through the logout callback.
        await new ApiClient { Token = api.Token }.LogoutAsync();

        await admin.RefreshCommand.ExecuteAsync(null);
        Assert.Equal("Oturumun sona erdi, tekrar giriş yap.", reason);
    }
}
