using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using SeltaVo.Controls;
using SeltaVo.Services;
using SeltaVo.ViewModels;

namespace SeltaVo.Views;

/// <summary>Full-window shell hosting the sidebar navigation and the page area.</summary>
public partial class ShellView : UserControl
{
    public ShellView() => InitializeComponent();
}
