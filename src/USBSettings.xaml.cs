/*
 * Builds one label and text box row per USB field, in the order VID, PID, manufacturer, then one
 * row per device name. On OK it writes the boxes back into Info by that same position.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ChipStudio
{
    /// <summary>
    /// Edits the USB identity of a Reflex: VID, PID, manufacturer and the device name of each
    /// speaker configuration. Info is changed only on OK.
    /// </summary>
    public partial class USBSettings : Window
    {
        private readonly USBDeviceInfo Info;
        private readonly List<TextBox> Fields = new List<TextBox>();

        public USBSettings(USBDeviceInfo Info)
        {
            InitializeComponent();
            this.Info = Info;

            AddField("VID", Info.VID);
            AddField("PID", Info.PID);
            AddField("Manufacturer", Info.Manufacturer);
            for (int Index = 0; Index < Info.DeviceNames.Length; Index++)
            {
                // The label comes from SpeakerConfigurations at the same index, so that array
                // needs at least as many entries as DeviceNames.
                AddField(SchemaBlock_Reflex.SpeakerConfigurations[Index], Info.DeviceNames[Index]);
            }
        }

        private void AddField(string Label, string Value)
        {
            FieldsGrid.RowDefinitions.Add(new RowDefinition());
            TextBlock LabelText = new TextBlock() { Text = Label, Margin = new Thickness(0, 2, 8, 2), VerticalAlignment = VerticalAlignment.Center };
            TextBox Field = new TextBox() { Text = Value, Margin = new Thickness(0, 2, 0, 2) };
            // The row is the number of boxes added before this one, so rows follow the order of
            // the AddField calls.
            Grid.SetRow(LabelText, Fields.Count);
            Grid.SetRow(Field, Fields.Count);
            Grid.SetColumn(Field, 1);
            FieldsGrid.Children.Add(LabelText);
            FieldsGrid.Children.Add(Field);
            Fields.Add(Field);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Info.VID = Fields[0].Text;
            Info.PID = Fields[1].Text;
            Info.Manufacturer = Fields[2].Text;
            for (int Index = 0; Index < Info.DeviceNames.Length; Index++)
            {
                // Device names start at box 3, after VID, PID and manufacturer: with two names
                // they are boxes 3 and 4.
                Info.DeviceNames[Index] = Fields[3 + Index].Text;
            }
            DialogResult = true;
        }
    }
}
