using System.ComponentModel;
using System.Windows;

namespace Uploader
{
    /// <summary>
    /// Shows the upload's progress while MainWindow is hidden.
    /// </summary>
    public partial class uploading : Window
    {
        public static BackgroundWorker bgWorker;
        public static MainWindow w1;
        // MainWindow sets it to 1 around its own Close calls; 0 means the user closed the window.
        public static int close_flag = 0;

        public uploading()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (close_flag == 0)
            {
                bgWorker.CancelAsync();
                w1.Visibility = Visibility.Visible;
            }
        }
    }
}
