using System.Windows;

namespace Zennetec.Services.DmsService.FileSync.Windows.Views
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // Loads the markup layout; named controls are null until this runs.
            InitializeComponent();
        }
    }
}
