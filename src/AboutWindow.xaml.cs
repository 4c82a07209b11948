/*
 * A window with no logic of its own; InitializeComponent loads its layout from the XAML.
 */
using System.Windows;

namespace ChipStudio
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }
    }
}
