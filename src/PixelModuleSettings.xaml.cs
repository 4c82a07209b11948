using System.Windows;

namespace ChipStudio
{
    /// <summary>
    /// The pixel LED strip of an RDC2-0051 controller.
    /// </summary>
    public class PixelModule
    {
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Edits a copy: Settings holds the new settings after OK.
    /// </summary>
    public partial class PixelModuleSettings : Window
    {
        public PixelModule Settings { get; private set; }

        public PixelModuleSettings(PixelModule CurrentSettings)
        {
            InitializeComponent();
            EnabledCheck.IsChecked = CurrentSettings.IsEnabled;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Settings = new PixelModule() { IsEnabled = EnabledCheck.IsChecked == true };
            DialogResult = true;
        }
    }
}
