using System.Windows;

namespace RedDead2UnofficialGuide.View
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each click opens another border-less map window, with its own zoom per map.
        /// </summary>
        private void btnOpenMapWindow_Click(object sender, RoutedEventArgs e)
        {
            new MapsPopUpView().Show();
        }
    }
}
