/*
 * Avalonia user control whose code only loads its markup layout.
 */
using Avalonia.Controls;

namespace SeltaVo.Views;

public partial class AdminView : UserControl
{
    /// <summary>
    /// InitializeComponent builds the controls declared in the paired AXAML.
    /// </summary>
    public AdminView() => InitializeComponent();
}
