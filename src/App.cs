using System.Windows;

namespace Uploader
{
    /// <summary>
    /// The application; App.xaml starts MainWindow.
    /// </summary>
    public partial class App : Application
    {
    }
}
