using System.Collections.Generic;
using System.Windows;

namespace ChipStudio
{
    /// <summary>
    /// The LED state for one value of the cell entry an LED follows: 0 off, 1 on.
    /// </summary>
    public class LEDStateTemplate
    {
        public int Number { get; set; }
        public int ActiveState { get; set; }
    }

    /// <summary>
    /// Edits each ActiveState of States in place; SchemaBlock_LED hands it a copy and keeps it
    /// only after OK.
    /// </summary>
    public partial class LEDStatesWindow : Window
    {
        public LEDStatesWindow(string Title, List<LEDStateTemplate> States)
        {
            InitializeComponent();
            this.Title = Title;
            StatesList.ItemsSource = States;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
