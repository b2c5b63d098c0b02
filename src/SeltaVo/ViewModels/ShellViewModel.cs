/*
 * Holds the signed-in user and the visible page, switching between a play page built once in the
 * constructor and an admin page created on first request. Both pages and Logout share the
 * onLoggedOut callback.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SeltaVo.Services;
using MiveFen.Shared;

namespace SeltaVo.ViewModels;

/// <summary>
/// Giriş başarılıysa gösterilen ekranın iskeleti: üstte kullanıcı + dışarı
/// bağlantıları, altta menü, ortada seçilen sayfa.
/// </summary>
public partial class ShellViewModel : ViewModelBase
{
    private readonly ApiClient _api;
    private readonly Action<string> _onLoggedOut;
    private readonly PlayViewModel _play;
    private AdminViewModel? _admin;

    public ShellViewModel(ApiClient api, UserInfo user, Action<string> onLoggedOut)
    {
        _api = api;
        _onLoggedOut = onLoggedOut;
        User = user;
        _play = new PlayViewModel(api, user, onLoggedOut);
        CurrentPage = _play;
    }

    public UserInfo User { get; }
    /// <summary>
    /// Substring(0, 1) needs a non-empty Username.
    /// </summary>
    public string Initial => User.Username.Substring(0, 1).ToUpperInvariant();
    public string RoleText => User.IsAdmin ? "Yönetici" : "Oyuncu";

    /// <summary>
    /// The generated CurrentPage setter also raises change notifications for IsPlaySelected and
    /// IsAdminSelected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPlaySelected), nameof(IsAdminSelected))]
    private ViewModelBase? _currentPage;

    public bool IsPlaySelected => CurrentPage is PlayViewModel;
    public bool IsAdminSelected => CurrentPage is AdminViewModel;

    [RelayCommand]
    private void ShowPlay() => CurrentPage = _play;

    [RelayCommand]
    private void ShowAdmin()
    {
        // For non-admins the command does nothing, and no admin page is ever created.
        if (!User.IsAdmin) return;
        _admin ??= new AdminViewModel(_api, _onLoggedOut);
        CurrentPage = _admin;
    }

    [RelayCommand]
    private static void OpenWebsite() => OpenUrl(AppConfig.WebsiteUrl);

    [RelayCommand]
    private static void OpenDiscord() => OpenUrl(AppConfig.DiscordUrl);

    [RelayCommand]
    private async Task Logout()
    {
        // An ApiException from logout is ignored, so the callback still runs and the shell is left
        // regardless.
        try { await _api.LogoutAsync(); } catch (ApiException) { }
        _onLoggedOut(null);
    }
}
