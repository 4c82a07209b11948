using System.Windows;
using System.Windows.Controls;

namespace ChipStudio
{
    /// <summary>
    /// Логика взаимодействия для SchemaBlock_Reflex.xaml
    /// </summary>
    public partial class SchemaBlock_Reflex : SchemaBlock
    {
    }
}
