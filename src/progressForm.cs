using System.ComponentModel;
using System.Windows;

namespace Uploader
{
    /// <summary>
    /// Shows the scan's progress while MainWindow is hidden.
    /// </summary>
    public partial class progressForm : Window
    {
        public static string sid = "";
        public static MainWindow w1;
        public static BackgroundWorker bgWorker_scan;
        // MainWindow sets it to 1 around its own Close calls; 0 means the user closed the window.
        public static int close_flag = 0;

        public progressForm()
        {
            InitializeComponent();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (close_flag == 0)
            {
                bgWorker_scan.CancelAsync();
                w1.Visibility = Visibility.Visible;
            }
        }
    }
}
