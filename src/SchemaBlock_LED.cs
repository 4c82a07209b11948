/*
 * Models an LED block on the schema. The block is driven by one event source picked from the DSP
 * cells of the current stage, and it keeps an LED state for each value of that event.
 * UpdateEventBlockList keeps two parallel lists in step with the stage: the display strings in the
 * selector and the cell behind each string. A bypassable cell adds both a regulation entry and an
 * enable entry. The selected entry decides which anchor of the cell GetEventBlockConnectionNode
 * returns and how many states the configuration dialog edits. GetData and SetData turn the state
 * list into bytes and back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ChipStudio
{
    public partial class SchemaBlock_LED : SchemaBlock
    {
        /// <summary>
        /// Selector index to restore when the list is built with the Init option; after that it
        /// follows every non-empty selection.
        /// </summary>
        public int DefaultEventBlockIndex { get; set; }

        /// <summary>
        /// Anchor type this block accepts while a connection drag starts on another block; the
        /// block's own point has the opposite type.
        /// </summary>
        private readonly Anchor.Anchors CorrespondingAnchor = Anchor.Anchors.FromControllerToLED;

        /// <summary>
        /// Display strings of the selector; EventBlocks holds the cell behind each string at the
        /// same index, so a bypassable cell appears there twice, once for its regulation entry and
        /// once for its enable entry.
        /// </summary>
        private List<string> EventBlockSelectorList = new List<string>();
        private List<SchemaBlock_DSPCell> EventBlocks = new List<SchemaBlock_DSPCell>();
        /// <summary>
        /// One template per value of the selected event, each holding the LED state that GetData
        /// writes out.
        /// </summary>
        private List<LEDStateTemplate> LEDStatesList = new List<LEDStateTemplate>();

        public SchemaBlock_LED(string moduletype, SchemaBlock.SchemaBlockTypes blocktype)
        {
            InitializeComponent();
            // Lets the XAML bind directly to properties of this control.
            this.DataContext = this;

            ModuleType = moduletype;
            BlockType = blocktype;

            // Connection point settings
            ConnectionPoint.Number = 0;
            // The block has a single anchor, numbered 0, which GetAnchorConnectionNode and
            // ApplyAnchorFilter compare against.
            ConnectionPoint.IsActivated = true;
            ConnectionPoint.AnchorConnection += ConnectionPoint_LeftButtonDown;
            ConnectionPoint.Type = Anchor.Anchors.FromLEDToController;
        }

        #region UpdateFromStageContent

        /// <summary>
        /// Rebuilds or patches the selector from the stage's cell list while keeping the selection
        /// on the same entry. Init expects the full list, Add expects the new cell at its end, and
        /// Remove expects the list after exactly one cell was taken out.
        /// </summary>
        public void UpdateEventBlockList(List<SchemaBlock_DSPCell> Blocks, MainWindow.UpdateOptions Option)
        {
            int previousEventBlockIndex = EventBlockSelector.SelectedIndex;
            // The selection is read before the list is detached; reassigning the list at the end
            // makes the ComboBox reload its items, since a plain List raises no change
            // notifications.
            EventBlockSelector.ItemsSource = null;

            List<SchemaBlock_DSPCell> CurrentStageCells = new List<SchemaBlock_DSPCell>();
            CurrentStageCells.AddRange(Blocks);

            if (Option == MainWindow.UpdateOptions.Init)
            {
                // Init appends to the existing lists, so it relies on them being empty at that
                // point.
                for (int i = 0; i < CurrentStageCells.Count; i++)
                {
                    AddEventBlockFromCell(CurrentStageCells[i]);
                    EventBlocks.Add(CurrentStageCells[i]);

                    if (CurrentStageCells[i].ModuleType == BypassableDSPCell_Module)
                    {
                        EventBlocks.Add(CurrentStageCells[i]);
                    }
                }
                // Init ignores the current selection and restores the saved index instead.
                previousEventBlockIndex = DefaultEventBlockIndex;
            }
            else if (Option == MainWindow.UpdateOptions.Add)
            {
                // Only the last cell is read, so the stage list must not be empty here.
                AddEventBlockFromCell(CurrentStageCells[CurrentStageCells.Count - 1]);

                EventBlocks.Add(CurrentStageCells[CurrentStageCells.Count - 1]);

                if (CurrentStageCells[CurrentStageCells.Count - 1].ModuleType == BypassableDSPCell_Module)
                {
                    EventBlocks.Add(CurrentStageCells[CurrentStageCells.Count - 1]);
                }
            }
            else if (Option == MainWindow.UpdateOptions.Remove)
            {
                bool FoundOne = false;

                // Duplicates each bypassable cell so this list lines up with EventBlocks entry for
                // entry; the n++ skips the copy just inserted.
                for (int n = 0; n < CurrentStageCells.Count; n++)
                {
                    if (CurrentStageCells[n].ModuleType == BypassableDSPCell_Module)
                    {
                        if (n != CurrentStageCells.Count - 1)
                        {
                            CurrentStageCells.Insert(n + 1, CurrentStageCells[n]);
                        }
                        else
                        {
                            CurrentStageCells.Add(CurrentStageCells[n]);
                        }
                        n++;
                    }
                }

                for (int p = 0; p < CurrentStageCells.Count; p++)
                {
                    // The first position whose title differs is where the removed cell's entries
                    // start; for a bypassable cell p is its regulation entry and p+1 its enable
                    // entry.
                    if (CurrentStageCells[p].Title + CurrentStageCells[p].SubTitle != EventBlocks[p].Title + EventBlocks[p].SubTitle)
                    {
                        bool TwoEntriesRemoved = false;

                        if (EventBlocks[p].ModuleType == BypassableDSPCell_Module)
                        {
                            EventBlocks.RemoveAt(p + 1);
                            EventBlockSelectorList.RemoveAt(p + 1);
                            TwoEntriesRemoved = true;
                        }

                        EventBlocks.RemoveAt(p);
                        EventBlockSelectorList.RemoveAt(p);

                        // If an entry of the removed cell was selected, fall back to the first
                        // entry. Later entries shift down by one, or by two if the removed cell was
                        // bypassable.
                        if (previousEventBlockIndex == p || (TwoEntriesRemoved && previousEventBlockIndex == p + 1))
                        {
                            previousEventBlockIndex = 0;
                        }
                        else if (previousEventBlockIndex > p)
                        {
                            // Example: selection 5, a bypassable cell at 2 removed, entries 2 and
                            // 3 go, so the selection becomes 3.
                            previousEventBlockIndex--;

                            if (TwoEntriesRemoved)
                            {
                                previousEventBlockIndex--;
                            }
                        }

                        FoundOne = true;
                        break;
                    }
                }

                // No mismatch means the removed cell was the last one, so its one or two trailing
                // entries are dropped.
                if (FoundOne == false)
                {
                    // Example: four entries whose last cell is bypassable at 2 and 3; a selection
                    // of 3 becomes 1 here, and a selection of 2 also becomes 1 through the next
                    // branch.
                    if (previousEventBlockIndex == EventBlocks.Count - 1)
                    {
                        previousEventBlockIndex--;

                        if (EventBlocks[EventBlocks.Count - 1].ModuleType == BypassableDSPCell_Module)
                        {
                            previousEventBlockIndex--;
                        }
                    }
                    // The regulation entry of a bypassable last cell moves to the entry before it too.
                    else if (previousEventBlockIndex == EventBlocks.Count - 2 && EventBlocks[EventBlocks.Count - 1].ModuleType == BypassableDSPCell_Module)
                    {
                        previousEventBlockIndex--;
                    }

                    // The enable entry of a bypassable last cell is removed first, then its
                    // regulation entry.
                    if (EventBlocks[EventBlocks.Count - 1].ModuleType == BypassableDSPCell_Module)
                    {
                        EventBlocks.RemoveAt(EventBlocks.Count - 1);
                        EventBlockSelectorList.RemoveAt(EventBlockSelectorList.Count - 1);
                    }

                    EventBlocks.RemoveAt(EventBlocks.Count - 1);
                    EventBlockSelectorList.RemoveAt(EventBlockSelectorList.Count - 1);
                }
            }

            EventBlockSelector.ItemsSource = EventBlockSelectorList;
            // The selection is set with the handler detached, so restoring it does not reset
            // LEDStatesList, which SetData may already have filled.
            EventBlockSelector.SelectionChanged -= EventBlockSelector_SelectionChanged;

            if (previousEventBlockIndex == -1 && EventBlockSelectorList.Count != 0) // List item is not selected and list is not empty
            {
                // default
                previousEventBlockIndex = 0;
            }

            // Project saves DefaultEventBlockIndex, so it follows the restored index.
            DefaultEventBlockIndex = previousEventBlockIndex;
            EventBlockSelector.SelectedIndex = previousEventBlockIndex;
            EventBlockSelector.SelectionChanged += EventBlockSelector_SelectionChanged;
        }

        /// <summary>
        /// Entries whose text contains the enable title map to anchor 1 of the cell and all others
        /// to anchor 0; returns null when nothing is selected.
        /// </summary>
        public ConnectionNode GetEventBlockConnectionNode()
        {
            if (EventBlockSelector.SelectedIndex != -1)
            {
                if (EventBlockSelectorList[EventBlockSelector.SelectedIndex].IndexOf(EN_AnchorTitle) != -1)
                {
                    return EventBlocks[EventBlockSelector.SelectedIndex].GetAnchorConnectionNode(1);
                }
                else
                {
                    return EventBlocks[EventBlockSelector.SelectedIndex].GetAnchorConnectionNode(0);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Appends one byte per LED state in list order; the cast keeps only the low byte of each
        /// state.
        /// </summary>
        public void GetData(ref List<byte> Data)
        {
            foreach (LEDStateTemplate iLedStateTemplate in LEDStatesList)
            {
                Data.Add((byte)iLedStateTemplate.ActiveState);
            }
        }

        /// <summary>
        /// Replaces the state list with one template per byte, numbered by position; an empty list
        /// leaves no states.
        /// </summary>
        public void SetData(ref List<byte> Data)
        {
            LEDStatesList.Clear();
            for (int i = 0; i < Data.Count; i++)
            {
                AddNewLEDStateTemplate(i);
                LEDStatesList[i].ActiveState = Data[i];
            }
        }

        #endregion

        #region Localization Support

        /// <summary>
        /// Read from the application resources when the type is initialized, so these keys must
        /// exist before the class is first used.
        /// </summary>
        private static readonly string REG_AnchorTitle = (string)Application.Current.FindResource("RegulationAnchorTitle");
        private static readonly string EN_AnchorTitle = (string)Application.Current.FindResource("EnableAnchorTitle");
        private static readonly string BypassableDSPCell_Module = (string)Application.Current.FindResource("BypassableDSPCell_Module");

        #endregion

        #region Support Functions

        /// <summary>
        /// Adds the regulation entry, then an enable entry for bypassable cells; callers add the
        /// same cell to EventBlocks the same number of times to keep both lists aligned.
        /// </summary>
        private void AddEventBlockFromCell(SchemaBlock_DSPCell Cell)
        {
            EventBlockSelectorList.Add(REG_AnchorTitle + " " + Cell.Title + " " + Cell.SubTitle);

            if (Cell.ModuleType == BypassableDSPCell_Module)
            {
                EventBlockSelectorList.Add(EN_AnchorTitle + " " + Cell.Title + " " + Cell.SubTitle);
            }
        }

        #endregion

        #region SchemaBlock Override

        public override void UpdateConnectionPoints()
        {
            // The center is measured relative to the parent; without a visual parent the previous
            // center stays.
            Visual schemaVisual = this.Parent as Visual;
            if (schemaVisual != null)
            {
                ConnectionPoint.UpdateCenterRelativeTo(schemaVisual);
            }
        }

        public override ConnectionNode GetAnchorConnectionNode(int AnchorNumber)
        {
            // Only anchor 0 exists; any other number yields null.
            if (ConnectionPoint.Number == AnchorNumber)
            {
                return new ConnectionNode(FullName, AnchorNumber, ConnectionPoint.RelativeCenter, ConnectionPoint.Type);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// During a drag from Node, the point on another block is hidden unless the dragged anchor
        /// has the corresponding type; on this block it is hidden unless it is the dragged anchor
        /// itself.
        /// </summary>
        public override void ApplyAnchorFilter(ConnectionNode Node)
        {
            if (FullName != Node.BlockName)
            {
                if (Node.AnchorType != CorrespondingAnchor)
                {
                    ConnectionPoint.IsFilteredOut = true;
                }
            }
            else if (Node.AnchorNumber != ConnectionPoint.Number)
            {
                ConnectionPoint.IsFilteredOut = true;
            }
        }

        public override void DiscardAnchorFilter()
        {
            if (ConnectionPoint.IsFilteredOut)
            {
                ConnectionPoint.IsFilteredOut = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detaches the handler wired in the constructor.
                ConnectionPoint.AnchorConnection -= ConnectionPoint_LeftButtonDown;

                base.Dispose(disposing);
            }
        }

        #endregion

        #region UI Event Handlers

        private void LEDStatesConfig_Click(object sender, RoutedEventArgs e)
        {
            if (EventBlockSelector.SelectedIndex != -1)
            {
                // Enable entries take the cell's EnValuesCount, all other entries its ValuesCount.
                int ListTemplateNeeded = EventBlocks[EventBlockSelector.SelectedIndex].ValuesCount;

                if (EventBlockSelectorList[EventBlockSelector.SelectedIndex].IndexOf(EN_AnchorTitle) != -1)
                {
                    ListTemplateNeeded = EventBlocks[EventBlockSelector.SelectedIndex].EnValuesCount;
                }

                // Pads the list with zero states or trims it from the end, so states of values
                // that are still present keep their settings.
                if (LEDStatesList.Count < ListTemplateNeeded)
                {
                    while (LEDStatesList.Count < ListTemplateNeeded)
                    {
                        AddNewLEDStateTemplate(LEDStatesList.Count);
                    }
                }
                else if (LEDStatesList.Count > ListTemplateNeeded)
                {
                    while (LEDStatesList.Count > ListTemplateNeeded)
                    {
                        LEDStatesList.RemoveAt(LEDStatesList.Count - 1);
                    }
                }

                // The dialog edits fresh copies; the list is replaced only when the dialog returns
                // true, so cancelling leaves the stored states unchanged.
                List<LEDStateTemplate> Copy = new List<LEDStateTemplate>();
                for (int i = 0; i < LEDStatesList.Count; i++)
                {
                    LEDStateTemplate StateTemplate = new LEDStateTemplate();
                    StateTemplate.Number = i;
                    StateTemplate.ActiveState = LEDStatesList[i].ActiveState;
                    Copy.Add(StateTemplate);
                }

                LEDStatesWindow statesconfigwindow = new LEDStatesWindow(Title, Copy);
                if (statesconfigwindow.ShowDialog() == true)
                {
                    LEDStatesList = Copy;
                }
            }
        }

        private void EventBlockSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (EventBlockSelector.SelectedIndex != -1)
            {
                // Picking another event resets the states to one zero template per value of the
                // selected cell's ValuesCount.
                DefaultEventBlockIndex = EventBlockSelector.SelectedIndex;
                LEDStatesList.Clear();
                for (int i = 0; i < EventBlocks[EventBlockSelector.SelectedIndex].ValuesCount; i++)
                {
                    AddNewLEDStateTemplate(i);
                }
            }
        }

        private void AddNewLEDStateTemplate(int Number)
        {
            LEDStateTemplate StateTemplate = new LEDStateTemplate();
            StateTemplate.Number = Number;
            StateTemplate.ActiveState = 0;
            LEDStatesList.Add(StateTemplate);
        }

        #endregion
    }
}
