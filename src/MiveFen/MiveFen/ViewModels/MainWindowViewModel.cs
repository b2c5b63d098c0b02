/*
 * Decides what the main window shows. At startup it reads the saved settings and, if a token is
 * stored, checks the session with it, showing the shell on success and the login view otherwise.
 * The login and logout callbacks passed to the child view models update the shared ApiClient token
 * and the saved settings, then replace CurrentView. The same ApiClient instance goes to every
 * child view model, so a token set here applies to all their calls.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using MiveFen.Shared;
using SeltaVo.Services;

namespace SeltaVo.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly ApiClient _api = new();

    [ObservableProperty]
    private ViewModelBase currentView;

    public MainWindowViewModel()
    {
        // The task is discarded because a constructor cannot await. CurrentView is set before the
        // constructor returns only when no token is saved.
        _ = InitializeAsync();
    }

    private async Task InitializeAsync()
    {
        var saved = SettingsService.Current;
        if (saved.Token == null)
        {
            ShowLogin();
            return;
        }

        _api.Token = saved.Token;

        try
        {
            var user = await _api.CheckSessionAsync();
            ShowShell(user);
        }
        catch (ApiException ex)
        {
            // Only an expired session erases the stored token. Other API errors keep it, so the
            // next start tries the same token again.
            if (ex.IsSessionExpired)
            {
                SettingsService.Current.Token = null;
                SettingsService.Save();
            }
            ShowLogin(ex.Message);
        }
    }

    private void ShowLogin(string? message = null)
    {
        CurrentView = new LoginViewModel(_api, OnLoggedIn)
        {
            Username = SettingsService.Current.LastUsername ?? "",
            ErrorMessage = message
        };
    }

    private void ShowShell(UserInfo user)
    {
        CurrentView = new ShellViewModel(_api, user, OnLoggedOut);
    }

    private void OnLoggedIn(AuthResponse response, bool remember)
    {
        _api.Token = response.Token;
        // The token is always used for this run but is written to disk only when remember is true.
        SettingsService.Current.Token = remember ? response.Token : null;
        SettingsService.Current.LastUsername = response.User.Username;
        SettingsService.Save();
        ShowShell(response.User);
    }

    private void OnLoggedOut(string? reason)
    {
        _api.Token = null;
        SettingsService.Current.Token = null;
        SettingsService.Save();
        ShowLogin(reason);
    }
}
