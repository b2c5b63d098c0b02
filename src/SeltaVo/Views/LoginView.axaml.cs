/*
 * Code-behind that only loads the login view's XAML markup.
 */
using Avalonia.Controls;

namespace SeltaVo.Views;

public partial class LoginView : UserControl
{
    public LoginView() => InitializeComponent();
}
