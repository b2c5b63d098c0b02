/*
 * Code-behind that only loads the main window's XAML markup.
 */
using Avalonia.Controls;

namespace SeltaVo.Views;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
