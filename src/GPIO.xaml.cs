using System.Windows.Controls;

namespace ChipStudio
{
    /// <summary>
    /// One controller line: its title, its function choice and its anchor, which sits on the
    /// right until FlipHorizontal puts it on the left.
    /// </summary>
    public partial class GPIO : UserControl
    {
        public delegate void FunctionChangedEventHandler(string Title, int NewFunctionIndex);
        public event FunctionChangedEventHandler FunctionChanged;

        public GPIO()
        {
            InitializeComponent();
        }

        public string Title
        {
            get { return TitleText.Text; }
            set { TitleText.Text = value; }
        }

        public double FunctionLength
        {
            get { return Function.Width; }
            set { Function.Width = value; }
        }

        public double TitleLength
        {
            get { return TitleText.Width; }
            set { TitleText.Width = value; }
        }

        /// <summary>
        /// Whether the user may change the line's function.
        /// </summary>
        public bool IsActive
        {
            get { return Function.IsEnabled; }
            set { Function.IsEnabled = value; }
        }

        /// <summary>
        /// Whether the line's anchor takes connections.
        /// </summary>
        public bool IsConnectable
        {
            get { return ConnectionPoint.IsActivated; }
            set { ConnectionPoint.IsActivated = value; }
        }

        public void FlipHorizontal()
        {
            // Reverses the order of title, function and anchor.
            for (int Index = LinePanel.Children.Count - 1; Index > 0; Index--)
            {
                System.Windows.UIElement Child = LinePanel.Children[0];
                LinePanel.Children.RemoveAt(0);
                LinePanel.Children.Insert(Index, Child);
            }
        }

        private void Function_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Function.SelectedIndex != -1)
            {
                FunctionChanged?.Invoke(Title, Function.SelectedIndex);
            }
        }
    }
}
