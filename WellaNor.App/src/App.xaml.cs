/*
 * WPF application object whose constructor loads its paired XAML markup.
 */
namespace WellaNor.App;

public partial class App : System.Windows.Application
{
    public App()
    {
        // Applies the definitions from App.xaml.
        InitializeComponent();
    }
}
