using System.Windows;

namespace ChipStudio
{
    /// <summary>
    /// Starts MainWindow (StartupUri). The resources in App.xaml are read by the static fields of
    /// MainWindow, Project, ComboProject and the blocks, so every key must be there.
    /// </summary>
    public partial class App : Application
    {
    }
}
