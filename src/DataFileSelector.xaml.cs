/*
 * Lets the user pick a file in an open-file dialog limited by Filter, hands its path to the
 * handler set with FileProcessingSet, and shows the outcome through IsDataSet. Any result but
 * Success shows the reading error with the path.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChipStudio
{
    /// <summary>
    /// A button that opens a file of Filter's kind and hands it to the method given with
    /// FileProcessingSet; IsDataSet shows whether data is loaded.
    /// </summary>
    public partial class DataFileSelector : UserControl
    {
        /// <summary>
        /// Success sets the data, FailedAndClear clears it, FailedAndSave keeps what was set.
        /// </summary>
        public enum ProcessResult
        {
            Success,
            FailedAndClear,
            FailedAndSave
        };

        public delegate ProcessResult FileProcessing(string File);

        /// <summary>
        /// Read once from the application's resources when the class is first used, so that
        /// resource must exist before any selector is made.
        /// </summary>
        private static readonly string FileReadingError = (string)Application.Current.FindResource("FileReadingError");

        private FileProcessing Processing;
        private bool isdataset;

        public string Filter { get; set; }

        public bool IsDataSet
        {
            get { return isdataset; }
            set
            {
                isdataset = value;
                DataState.Text = value ? "Data set" : "No data";
                DataState.Foreground = value ? Brushes.DarkGreen : Brushes.DarkRed;
            }
        }

        public DataFileSelector()
        {
            InitializeComponent();
        }

        public void FileProcessingSet(FileProcessing Handler)
        {
            Processing = Handler;
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog Dialog = new Microsoft.Win32.OpenFileDialog();
            Dialog.Filter = Filter;
            // The handler is checked first, so no dialog opens until FileProcessingSet has been
            // called; a cancelled dialog changes nothing.
            if (Processing == null || Dialog.ShowDialog() != true)
            {
                return;
            }

            ProcessResult Result = Processing(Dialog.FileName);
            if (Result == ProcessResult.Success)
            {
                IsDataSet = true;
                return;
            }

            // FailedAndSave skips this and keeps the earlier IsDataSet, yet still shows the
            // message.
            if (Result == ProcessResult.FailedAndClear)
            {
                IsDataSet = false;
            }
            MessageBox.Show(FileReadingError + "\n\r" + Dialog.FileName, "", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
