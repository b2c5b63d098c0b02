using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiveFen.Shared;
using SeltaVo.Services;

namespace SeltaVo.ViewModels;

/// <summary>
/// One HWID ban in the admin panel's list, with the accounts linked to it.
/// </summary>
public partial class HwidBanItemViewModel : ViewModelBase
{
    private readonly HwidBanInfo _info;
    private readonly AdminViewModel _parent;

    public HwidBanItemViewModel(HwidBanInfo info, AdminViewModel parent)
    {
        _info = info;
        _parent = parent;
    }

    public int Id => _info.Id;
    public string Hwid => _info.Hwid;
    public string Reason => _info.Reason;
    /// <summary>
    /// CreatedAt is converted to local time before formatting.
    /// </summary>
    public string Meta => $"  —  {_info.BannedBy} tarafından, {_info.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm}";

    public string Accounts => _info.LinkedAccounts.Count > 0
        ? string.Join(", ", _info.LinkedAccounts)
        : "Bağlı hesap yok";

    [RelayCommand]
    private Task Remove() => _parent.RemoveHwidBan(this);
}

/// <summary>
/// Powers the admin panel: statistics, user search and actions, HWID ban
/// management. Talks to the backend through <see cref="ApiClient"/> and reports
/// outcomes through <see cref="Message"/>.
/// </summary>
public partial class AdminViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly Action<string> _onLoggedOut;

    public ObservableCollection<AdminUserSummary> Users { get; } = new();

    public ObservableCollection<HwidBanItemViewModel> HwidBans { get; } = new();

    [ObservableProperty]
    private AdminStats? _stats;

    [ObservableProperty]
    private string? _message;

    [ObservableProperty]
    private bool _messageIsError;

    [ObservableProperty]
    private string _searchText = "";

    [ObservableProperty]
    private AdminUserSummary? _selectedUser;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasDetail), nameof(AdminToggleText))]
    private AdminUserDetail? _detail;

    public bool HasDetail => Detail is not null;

    public string AdminToggleText => Detail?.IsAdmin == true ? "Adminliği Al" : "Admin Yap";

    [ObservableProperty]
    private string _banReason = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DeleteText))]
    private bool _confirmDelete;

    public string DeleteText => ConfirmDelete ? "Emin misin? Tekrar tıkla" : "Hesabı Sil";

    // Outstanding debounced search, cancelled when the query changes again.
    private CancellationTokenSource? _searchCts;

    // Manual HWID ban form.
    [ObservableProperty]
    private string _newBanHwid = "";

    [ObservableProperty]
    private string _newBanReason = "";

    public AdminViewModel(ApiClient api, Action<string> onLoggedOut)
    {
        _api = api;
        _onLoggedOut = onLoggedOut;
        // Not awaited; Run turns API failures into a message or a logout.
        Refresh();
    }

    [RelayCommand]
    private Task Refresh()
        => Run(async () =>
        {
            Stats = await _api.GetStatsAsync();
            // LoadDetail must run after LoadUsers, so it fetches details for the selection
            // LoadUsers restored.
            await LoadUsers();
            await LoadHwidBans();
            await LoadDetail();
        });

    // Re-query the user list whenever the search box changes, debounced so the
    // API isn't hit on every single keystroke.
    partial void OnSearchTextChanged(string value)
    {
        _searchCts?.Cancel();
        _searchCts = new CancellationTokenSource();
        var token = _searchCts.Token;

        // The token both cancels the 300 ms delay and skips the continuation, so only the last
        // keystroke within 300 ms reloads the list. The continuation runs on the UI context
        // because LoadUsers changes Users.
        Task.Delay(300, token).ContinueWith(_ => LoadUsers(), token,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.FromCurrentSynchronizationContext());
    }

    partial void OnSelectedUserChanged(AdminUserSummary? value)
    {
        // A pending delete confirmation or typed reason must not carry over to a newly picked
        // user.
        ConfirmDelete = false;
        BanReason = "";
        _ = LoadDetail();
    }

    private Task LoadUsers()
        => Run(async () =>
        {
            var selectedId = SelectedUser?.Id;
            var users = await _api.GetUsersAsync(SearchText);
            Users.Clear();
            foreach (var user in users) Users.Add(user);

            // Reselects by id because the list holds new objects after a reload. If the user is no
            // longer in the results, or nothing was selected, this sets null.
            SelectedUser = Users.FirstOrDefault(u => u.Id == selectedId);
        });

    // An answer for a player who is no longer selected is dropped, so a late one
    // can't replace the details (and the target of the actions) of the current pick.
    private Task LoadDetail()
        => Run(async () =>
        {
            var user = SelectedUser;
            var detail = user is null ? null : await _api.GetUserAsync(user.Id);
            if (SelectedUser?.Id == user?.Id) Detail = detail;
        });

    private Task LoadHwidBans()
        => Run(async () =>
        {
            var bans = await _api.GetHwidBansAsync();
            HwidBans.Clear();
            foreach (var ban in bans) HwidBans.Add(new HwidBanItemViewModel(ban, this));
        });

    [RelayCommand]
    private Task Ban()
        => ActOnSelected(id => _api.BanUserAsync(id, BanReason), "hesabı banlandı.");

    [RelayCommand]
    private Task Unban()
        => ActOnSelected(id => _api.UnbanUserAsync(id), "hesabının banı kaldırıldı.");

    [RelayCommand]
    private Task HwidBan()
        => ActOnSelected(id => _api.HwidBanUserAsync(id, BanReason), "ve tüm cihazları HWID banlandı.");

    [RelayCommand]
    private Task ToggleAdmin()
        => ActOnSelected(
            id => _api.SetAdminAsync(id, Detail?.IsAdmin != true),
            Detail?.IsAdmin == true ? "artık admin değil." : "artık admin.");

    // First click asks for confirmation, the second one actually deletes — so an
    // accidental click doesn't wipe an account.
    [RelayCommand]
    private async Task Delete()
    {
        if (!ConfirmDelete)
        {
            ConfirmDelete = true;
            return;
        }

        // Disarmed before the call, so a failed delete needs two clicks again.
        ConfirmDelete = false;

        await ActOnSelected(id => _api.DeleteUserAsync(id), "silindi.");

        // The account is gone; deselect it and reload the list.
        SelectedUser = null;
        await LoadUsers();
    }

    [RelayCommand]
    private Task AddHwidBan() => Run(async () =>
    {
        await _api.AddHwidBanAsync(NewBanHwid, NewBanReason);
        // Only reached when the API call succeeded, so on an error the form keeps what was typed.
        NewBanHwid = NewBanReason = "";

        // Refresh everything, not just the bans list.
        await Refresh();
        ShowMessage("HWID banlandı.");
    });

    public Task RemoveHwidBan(HwidBanItemViewModel ban) => Run(async () =>
    {
        await _api.RemoveHwidBanAsync(ban.Id);

        // Same as in AddHwidBan.
        await Refresh();
        ShowMessage("HWID banı kaldırıldı.");
    });

    private Task ActOnSelected(Func<int, Task> action, string successSuffix) => Run(async () =>
    {
        // Does nothing until details for a selected user have loaded.
        if (Detail is null) return;

        // The name is read before the action because Refresh replaces Detail, which is null
        // afterwards if the user is gone.
        var name = Detail.Username;
        await action(Detail.Id);
        await Refresh();
        ShowMessage($"{name} {successSuffix}");
    });

    private void ShowMessage(string message, bool isError = false)
    {
        Message = message;
        MessageIsError = isError;
    }

    /// <summary>
    /// Runs an API call, mapping a rejected session back to the login screen and
    /// everything else onto the message line.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.Unauthorized)
        {
            _onLoggedOut(ex.Message);
        }
        catch (ApiException ex)
        {
            ShowMessage(ex.Message, isError: true);
        }
    }
}
