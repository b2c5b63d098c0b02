/*
 * Holds a login form's fields and sends them to the API, handing a successful response to the
 * constructor's callback. Submit checks the input, keeps IsBusy set during the call and shows any
 * ApiException message in ErrorMessage.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiveFen.Shared;
using SeltaVo.Services;

namespace SeltaVo.ViewModels;

public partial class LoginViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    /// <summary>
    /// Gets the login response and the RememberMe choice, and is called only when LoginAsync
    /// returns without throwing.
    /// </summary>
    private readonly Action<AuthResponse, bool> _onLoggedIn;

    public LoginViewModel(ApiClient api, Action<AuthResponse, bool> onLoggedIn)
    {
        _api = api;
        _onLoggedIn = onLoggedIn;
        Username = "";
        Password = "";
        RememberMe = true;
    }

    [ObservableProperty] private string username;
    [ObservableProperty] private string password;
    [ObservableProperty] private bool rememberMe;
    [ObservableProperty] private string? errorMessage;
    [ObservableProperty] private bool isBusy;

    [RelayCommand]
    private static void OpenRegister() => OpenUrl(AppConfig.RegisterUrl);

    [RelayCommand]
    private async Task Submit()
    {
        // Ignores a repeated submit while a login is still running.
        if (IsBusy) return;
        ErrorMessage = null;

        // The username needs a non-whitespace character, while a whitespace-only password passes
        // because only an empty one is rejected.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrEmpty(Password))
        {
            ErrorMessage = "Kullanıcı adı ve şifre gerekli.";
            return;
        }

        IsBusy = true;
        try
        {
            // The username is trimmed, but the password is sent exactly as typed.
            var response = await _api.LoginAsync(Username.Trim(), Password);
            _onLoggedIn(response, RememberMe);
        }
        catch (ApiException ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Clears IsBusy even when an exception other than ApiException leaves this method.
            IsBusy = false;
        }
    }
}
