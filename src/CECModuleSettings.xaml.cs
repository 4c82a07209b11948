using System.Windows;

namespace ChipStudio
{
    /// <summary>
    /// The CEC line of an RDC2-0051 controller.
    /// </summary>
    public class CEC
    {
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// Edits a copy: Settings holds the new settings after OK.
    /// </summary>
    public partial class CECModuleSettings : Window
    {
        public CEC Settings { get; private set; }

        public CECModuleSettings(CEC CurrentSettings, int GPIOCount)
        {
            InitializeComponent();
            EnabledCheck.IsChecked = CurrentSettings.IsEnabled;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Settings = new CEC() { IsEnabled = EnabledCheck.IsChecked == true };
            DialogResult = true;
        }
    }
}
