/*
 * Shows one DSP cell as a schema block with two anchors and two byte buffers of parameter values,
 * RegData for regulation and EnData for enabling. The buffers are filled from files through the
 * two data selectors, which call LoadValues with the cell's ValueSize, or directly through SetData
 * and SetEnData, and are read back as copies. ValueSize comes from the Cell given to
 * SetCellDescription, so before that call it is 0 and both value counts report 0.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ChipStudio
{
    /// <summary>
    /// A cell of a DSP on the canvas, which the controls regulate through anchor 0 with the
    /// regulation values and, on a bypassable cell, enable through anchor 1 with the enable
    /// values. Each value is ValueSize bytes: the data of all the cell's parameters together.
    /// </summary>
    public partial class SchemaBlock_DSPCell : SchemaBlock
    {
        /// <summary>
        /// Read from the application resources once, when the type is first used, so the
        /// application must already define all three keys by then.
        /// </summary>
        private static readonly string BypassableDSPCell_Module = (string)Application.Current.FindResource("BypassableDSPCell_Module");
        private static readonly string RDC2_0050_Module = (string)Application.Current.FindResource("RDC2_0050_Module");
        private static readonly int RDC2_0050_CELL_PATHS_COUNT = (int)Application.Current.FindResource("RDC2_0050_CELL_PATHS_COUNT");

        /// <summary>
        /// Lined up by index with ConnectionPointsList for ApplyAnchorFilter: entry 0 goes with the
        /// regulation anchor, entry 1 with the enable anchor.
        /// </summary>
        private static readonly Anchor.Anchors[] CorrespondingAnchors = new Anchor.Anchors[]
        {
            Anchor.Anchors.FromPOTKeySwitchToDSPCell,
            Anchor.Anchors.FromPOTKeySwitchToDSPCell
        };

        private readonly List<Anchor> ConnectionPointsList;
        private readonly List<CheckBox> PathChecks = new List<CheckBox>();
        private List<byte> RegData = new List<byte>();
        private List<byte> EnData = new List<byte>();

        public DSPCell Cell { get; private set; }

        public int ValuesCount
        {
            // Only whole values count: parameters of 4 and 4 bytes give a ValueSize of 8, so 20
            // bytes of RegData make 2 values and the last 4 bytes are left out. The zero check
            // avoids a division by zero while no cell is set.
            get { return (ValueSize == 0) ? 0 : RegData.Count / ValueSize; }
        }

        public int EnValuesCount
        {
            get { return (ValueSize == 0) ? 0 : EnData.Count / ValueSize; }
        }

        private int ValueSize
        {
            get { return (Cell == null) ? 0 : Cell.Parameters.Sum(p => p.Size); }
        }

        public SchemaBlock_DSPCell(string moduletype, SchemaBlockTypes blocktype)
        {
            InitializeComponent();
            this.DataContext = this;
            ModuleType = moduletype;
            BlockType = blocktype;

            // The list order fixes the anchor numbers, regulation 0 and enable 1, which
            // GetAnchorConnectionNode receives as AnchorNumber.
            ConnectionPointsList = new List<Anchor>() { RegulationPoint, EnablePoint };
            for (int Index = 0; Index < ConnectionPointsList.Count; Index++)
            {
                ConnectionPointsList[Index].Number = Index;
                ConnectionPointsList[Index].Type = Anchor.Anchors.FromDSPCellToPOTKeySwitch;
                ConnectionPointsList[Index].AnchorConnection += ConnectionPoint_LeftButtonDown;
            }
            // The regulation anchor is always active; the enable anchor and its panels are turned
            // on only for the bypassable module type.
            RegulationPoint.IsActivated = true;

            if (ModuleType == BypassableDSPCell_Module)
            {
                EnablePoint.IsActivated = true;
                EnablePanel.Visibility = Visibility.Visible;
                EnDataPanel.Visibility = Visibility.Visible;
            }

            // Boxes are labelled from 1, so box N is entry N-1 of the arrays in GetPaths and
            // SetPaths.
            for (int Index = 0; Index < RDC2_0050_CELL_PATHS_COUNT; Index++)
            {
                PathChecks.Add(new CheckBox() { Content = (Index + 1).ToString(), Margin = new Thickness(0, 0, 4, 0) });
            }
            PathsList.ItemsSource = PathChecks;

            // Passing the field by ref lets LoadValues replace RegData or EnData itself. ValueSize
            // is read when a file is processed, not when the handler is set.
            RegDataSelector.FileProcessingSet(File => LoadValues(File, ref RegData));
            EnDataSelector.FileProcessingSet(File => LoadValues(File, ref EnData));
        }

        /// <summary>
        /// Shows the cell's parameters; a cell of an RDC2-0050 also shows its path choices.
        /// </summary>
        public void SetCellDescription(DSPCell Description)
        {
            Cell = Description;
            // Description must not be null, as its Parameters are read at once.
            ParametersList.ItemsSource = Cell.Parameters.Select(p => p.Name).ToList();
            // A substring match on SubTitle; once shown, the path list is not hidden again by a
            // later call.
            if (SubTitle != null && SubTitle.IndexOf(RDC2_0050_Module) != -1)
            {
                PathsList.Visibility = Visibility.Visible;
            }
        }

        //************************************************************
        #region Data

        public void GetData(out List<byte> Data)
        {
            // Returns a copy, so changes made by the caller do not reach the block.
            Data = new List<byte>(RegData);
        }

        public void SetData(List<byte> Data)
        {
            RegData = new List<byte>(Data);
            RegDataSelector.IsDataSet = RegData.Count != 0;
        }

        public void GetEnData(out List<byte> Data)
        {
            Data = new List<byte>(EnData);
        }

        public void SetEnData(List<byte> Data)
        {
            EnData = new List<byte>(Data);
            EnDataSelector.IsDataSet = EnData.Count != 0;
        }

        /// <summary>
        /// One entry a path: 1 when it is on, else 0.
        /// </summary>
        public void GetPaths(out int[] Paths)
        {
            // IsChecked is a nullable bool, so an undetermined box counts as 0, like an unchecked
            // one.
            Paths = PathChecks.Select(c => (c.IsChecked == true) ? 1 : 0).ToArray();
        }

        public void SetPaths(int[] Paths)
        {
            // Sets only the indexes present in both: a shorter array leaves the remaining boxes as
            // they were, and a longer one has its extra entries ignored.
            for (int Index = 0; Index < PathChecks.Count && Index < Paths.Length; Index++)
            {
                PathChecks[Index].IsChecked = Paths[Index] != 0;
            }
        }

        /// <summary>
        /// When the parse fails, Data keeps its old bytes; when it succeeds, Data takes the parsed
        /// list.
        /// </summary>
        private DataFileSelector.ProcessResult LoadValues(string File, ref List<byte> Data)
        {
            List<byte> Values;
            if (!DSPFile.ParseValuesFile(File, ValueSize, out Values))
            {
                return DataFileSelector.ProcessResult.FailedAndSave;
            }
            Data = Values;
            return DataFileSelector.ProcessResult.Success;
        }

        #endregion
        //************************************************************
        #region SchemaBlock implementation

        public override void UpdateConnectionPoints()
        {
            UpdateConnectionPoints(ConnectionPointsList);
        }

        public override ConnectionNode GetAnchorConnectionNode(int AnchorNumber)
        {
            return GetAnchorConnectionNode(ConnectionPointsList, AnchorNumber);
        }

        public override void ApplyAnchorFilter(ConnectionNode Node)
        {
            ApplyAnchorFilter(ConnectionPointsList, CorrespondingAnchors, Node);
        }

        public override void DiscardAnchorFilter()
        {
            DiscardAnchorFilter(ConnectionPointsList);
        }

        /// <summary>
        /// The anchor handlers are removed, and the base disposal runs, only on the disposing path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Anchor ConnectionPoint in ConnectionPointsList)
                {
                    ConnectionPoint.AnchorConnection -= ConnectionPoint_LeftButtonDown;
                }
                base.Dispose(disposing);
            }
        }

        #endregion
    }
}
