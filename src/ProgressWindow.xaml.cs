using System.ComponentModel;
using System.Windows;

namespace ChipStudio
{
    /// <summary>
    /// Shows the download's progress. The user cannot close it while it is shown, so MainWindow
    /// can hide it and show it again for the next download.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        public ProgressWindow()
        {
            InitializeComponent();
        }

        public double Minimum
        {
            get { return Bar.Minimum; }
            set { Bar.Minimum = value; }
        }

        public double Maximum
        {
            get { return Bar.Maximum; }
            set { Bar.Maximum = value; }
        }

        public double Progress
        {
            get { return Bar.Value; }
            set { Bar.Value = value; }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = IsVisible;
        }
    }
}
