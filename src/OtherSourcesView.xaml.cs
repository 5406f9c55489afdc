/*
 * Hosts a page of hyperlinks and opens any link the user follows in the system's default browser
 * instead of inside the app.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RedDead2UnofficialGuide.View
{
    public partial class OtherSourcesView : UserControl
    {
        public OtherSourcesView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Open the link in the default browser
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled stops the hyperlink's own navigation from also being
            // attempted.
            e.Handled = true;
        }
    }
}
