/*
 * Code-behind that only loads the play view's XAML markup.
 */
using Avalonia.Controls;

namespace SeltaVo.Views;

public partial class PlayView : UserControl
{
    public PlayView() => InitializeComponent();
}
