using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace SeltaVo.Views;

public partial class AdminView : UserControl
{
    public AdminView() => InitializeComponent();
}
