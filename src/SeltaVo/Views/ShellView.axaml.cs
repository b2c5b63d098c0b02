using Avalonia.Controls;

namespace SeltaVo.Views;

/// <summary>Full-window shell hosting the sidebar navigation and the page area.</summary>
public partial class ShellView : UserControl
{
    /// <summary>
    /// Loads the control tree declared in the paired AXAML markup.
    /// </summary>
    public ShellView() => InitializeComponent();
}
