// Host stand-in: the root of the plug-ins' XAML views. WPF: compiled here, not run.
namespace Finkit.ManicTime.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }
}
