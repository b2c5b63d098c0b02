/*
 * Backs the play screen. It pings the game server for status, lets the user pick a RAM amount, and
 * starts the game through GameService. Play saves the chosen RAM, reports launch progress through
 * Progress<T> into StatusText and Progress, and then follows the game process until its Exited
 * handler resets state on the UI thread. IsBusy and IsGameRunning together enable PlayCommand and
 * choose the button label. An expired session during launch is handed to the onLoggedOut callback.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiveFen.Shared;
using SeltaVo.Services;

namespace SeltaVo.ViewModels;

public partial class PlayViewModel : ViewModelBase
{
    private readonly GameService _game;
    private readonly UserInfo _user;
    private readonly Action<string?> _onLoggedOut;

    public PlayViewModel(ApiClient api, UserInfo user, Action<string?> onLoggedOut)
    {
        _game = new GameService(api);
        _user = user;
        _onLoggedOut = onLoggedOut;

        // üst sınır: kullanılabilir toplam RAM − 2 GB (en az 2 GB)
        double freeGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);
        // For example, 16.4 GB available floors to 16, giving a 14 GB cap. With 3 GB available, 3
        // − 2 = 1, so the cap is raised to 2.
        MaxRamGb = Math.Max(2, Math.Floor(freeGb) - 2);
        // A saved 4096 MB gives 4.0 GB. Saved values below 2 GB, or above the cap, are clamped
        // into range.
        RamGb = Math.Clamp(SettingsService.Current.RamMb / 1024.0, 2, MaxRamGb);

        // The task is not awaited, so the server fields keep their initial placeholder text until
        // the ping finishes.
        RefreshStatus();
    }

    public string Username => _user.Username;

    /// <summary>Kullanılabilir toplam RAM − 2 (min 2 GB); oluşturulurken hesaplanır, sonrası değişmez.</summary>
    public double MaxRamGb { get; }

    [ObservableProperty] private bool isServerOnline;
    [ObservableProperty] private string serverStatusText = "Kontrol ediliyor...";
    [ObservableProperty] private string playersText = "-";
    [ObservableProperty] private string pingText = "-";
    [ObservableProperty] private string motd = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RamText))]
    private double ramGb;

    public string RamText => $"{RamGb:0} GB";

    [ObservableProperty] private string statusText = "Oynamaya hazır";
    [ObservableProperty] private double progress;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayButtonText))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private bool isBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PlayButtonText))]
    [NotifyCanExecuteChangedFor(nameof(PlayCommand))]
    private bool isGameRunning;

    /// <summary>
    /// A running game takes priority over preparing in the label.
    /// </summary>
    public string PlayButtonText => IsGameRunning ? "OYUN AÇIK" : IsBusy ? "HAZIRLANIYOR" : "OYNA";
    private bool CanPlay => !IsBusy && !IsGameRunning;

    [RelayCommand(CanExecute = nameof(CanPlay))]
    private async Task Play()
    {
        IsBusy = true;
        Progress = 0;

        // seçilen RAM'i hatırla (sıradaki açılışta geri gelsin diye)
        SettingsService.Current.RamMb = (int)(RamGb * 1024);
        SettingsService.Save();

        // Progress<T> captures the current synchronization context when it is created, so these
        // callbacks update bound properties on the UI thread.
        var prog = new Progress<LaunchProgress>(p =>
        {
            if (IsGameRunning) return; // geç gelen bildirim "oyun açık" yazısını ezmesin
            StatusText = p.Status;
            Progress = p.Percent;
        });

        try
        {
            var process = await _game.LaunchAsync(_user.Username, SettingsService.Current.RamMb, prog);
            IsGameRunning = true;
            StatusText = "Oyun açık, iyi eğlenceler!";

            // Exited can fire on a worker thread, so state changes are posted to the UI
            // dispatcher.
            process.Exited += (_, _) => Dispatcher.UIThread.Post(() =>
            {
                IsGameRunning = false;
                Progress = 0;
                StatusText = process.ExitCode == 0
                    ? "Oynamaya hazır"
                    : $"Oyun beklenmedik şekilde kapandı (kod {process.ExitCode}).";
            });
        }
        catch (ApiException ex) when (ex.IsSessionExpired)
        {
            _onLoggedOut(ex.Message);
        }
        catch (Exception ex)
        {
            StatusText = "Hata: " + ex.Message;
            Progress = 0;
        }
        finally
        {
            // Clearing the busy flag does not re-enable Play while the game runs, because
            // IsGameRunning still blocks CanPlay.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshStatus()
    {
        // The text is reset first so that a manual refresh shows the check in progress.
        ServerStatusText = "Kontrol ediliyor...";
        var s = await ServerStatusService.PingAsync(AppConfig.ServerHost, AppConfig.ServerPort);
        IsServerOnline = s.Online;
        ServerStatusText = s.Online ? "Çevrimiçi" : "Çevrimdışı";
        PlayersText = s.Online ? $"{s.Players} / {s.MaxPlayers}" : "-";
        PingText = s.Online ? $"{s.PingMs} ms" : "-";
        Motd = s.Motd;
    }
}
