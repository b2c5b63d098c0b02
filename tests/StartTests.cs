/*
 * Shows a headless main window with no saved token and checks that it lands on the login view,
 * with a single LoginView in its visual tree.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SeltaVo.Services;
using SeltaVo.ViewModels;
using SeltaVo.Views;
using Xunit;

namespace MiveFen.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void WithoutSavedTokenTheWindowShowsLogin()
    {
        SettingsService.Current.Token = null;
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        // Runs queued UI jobs so the window's content is built before the checks.
        Dispatcher.UIThread.RunJobs();

        Assert.IsType<LoginViewModel>(((MainWindowViewModel)window.DataContext).CurrentView);
        Assert.Single(window.GetVisualDescendants().OfType<LoginView>());
        // the other views load every resource and style they name
        _ = new ShellView();
        _ = new AdminView();
    }
}
