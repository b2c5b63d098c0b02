using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SeltaVo.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    /// <summary>Linki varsayılan tarayıcıda açar. Başarısız olursa sessiz geçer.</summary>
    protected static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Bağlantı açılamadıysa zaten yapacak bir şey yok.
        }
    }
}
