namespace Deb2Igel {
    /// <summary>
    /// Интерактивная логика для App.xaml
    /// </summary>
    public partial class App : System.Windows.Application {
    }
}
