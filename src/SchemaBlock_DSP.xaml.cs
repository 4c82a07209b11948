/*
 * A DSP block on the schematic. The constructor looks up the module's core ID, which then picks
 * both the project file filter and the parser, wires the three slave anchors to the base click
 * handler, and shows an address selector only for modules that have an address list. A file chosen
 * in ProjectFileSelector comes back through ParseProjectFile, which swaps in new transfers and
 * cells and raises FileParseEnd so listeners can place or update the cells. GetParameters and
 * SetParameters hand the same list objects out and take them back in, not copies. Dispose unhooks
 * the anchor handlers and then lets the base clear the connection handler.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ChipStudio
{
    /// <summary>
    /// A DSP module: its project file gives the boot transfers and the cells that the controls
    /// regulate. It is a bus slave of the controller (I2C, SPI and CS anchors).
    /// </summary>
    public partial class SchemaBlock_DSP : SchemaBlock
    {
        /// <summary>
        /// ParseProjectFile picks Replace when the block held no transfers and no cells before the
        /// parse, and Update otherwise.
        /// </summary>
        public enum FileParseOption
        {
            Replace,
            Update
        };

        /// <summary>
        /// Carries the block's new Cells list itself, so a listener that edits it changes the
        /// block's data.
        /// </summary>
        public delegate void FileParseEndEventHandler(List<DSPCell> Cells, FileParseOption Option);
        public event FileParseEndEventHandler FileParseEnd;

        //************************************************************
        #region Modules

        private static readonly string RDC2_0027v1_Module = (string)Application.Current.FindResource("RDC2_0027v1_Module");
        private static readonly string RDC2_0027v2_Module = (string)Application.Current.FindResource("RDC2_0027v2_Module");
        private static readonly string RDC2_0027v3_Module = (string)Application.Current.FindResource("RDC2_0027v3_Module");
        private static readonly string ADAU1761_Module = (string)Application.Current.FindResource("ADAU1761_Module");
        private static readonly string RDC2_0050_Module = (string)Application.Current.FindResource("RDC2_0050_Module");
        private static readonly string AD1933_Module = (string)Application.Current.FindResource("AD1933_Module");
        private static readonly string AD1934_Module = (string)Application.Current.FindResource("AD1934_Module");
        private static readonly string AD1938_Module = (string)Application.Current.FindResource("AD1938_Module");
        private static readonly string RDC2_0059_Module = (string)Application.Current.FindResource("RDC2_0059_Module");
        private static readonly string PCM5142_Module = (string)Application.Current.FindResource("PCM5142_Module");
        private static readonly string PCM5242_Module = (string)Application.Current.FindResource("PCM5242_Module");

        /// <summary>
        /// The core ID of each module; it picks the project file kind: 1-3 SigmaStudio XML, 4-5
        /// SigmaStudio DAT, 6 PurePath CFG (as SchemaBlock_Reflex.ParseBootFile reads them).
        /// </summary>
        private static readonly Dictionary<string, byte> ModuleCoreIDs = new Dictionary<string, byte>()
        {
            { RDC2_0027v1_Module, 1 }, { RDC2_0027v2_Module, 1 }, { RDC2_0027v3_Module, 1 },
            { ADAU1761_Module, 2 },
            { RDC2_0050_Module, 3 },
            { RDC2_0059_Module, 4 },
            { AD1933_Module, 5 }, { AD1934_Module, 5 }, { AD1938_Module, 5 },
            { PCM5142_Module, 6 }, { PCM5242_Module, 6 }
        };

        /// <summary>
        /// Only these three IDs branch away from the XML path, in GetFileFilter and in
        /// ParseProjectFile. Every other value goes to XML, including 0 from an unknown module.
        /// </summary>
        internal const byte SIGMA_DAT_CORE_ID = 4;
        internal const byte CODEC_DAT_CORE_ID = 5;
        internal const byte PUREPATH_CORE_ID = 6;

        private const string XMLFileFilter = "SigmaStudio XML export (*.xml)|*.xml";
        private const string DATFileFilter = "SigmaStudio DAT export (TxBuffer_*.dat)|TxBuffer_*.dat";
        private const string CFGFileFilter = "PurePath CFG (*.cfg)|*.cfg";

        /// <summary>
        /// The 7-bit I2C addresses a module with an address selector can take; the other modules
        /// keep address 0, the fixed address of their core.
        /// </summary>
        private static readonly Dictionary<string, byte[]> ModuleBusAddresses = new Dictionary<string, byte[]>()
        {
            { RDC2_0059_Module, new byte[] { 0x38, 0x39, 0x3A, 0x3B } },
            { PCM5142_Module, new byte[] { 0x4C, 0x4D, 0x4E, 0x4F } },
            { PCM5242_Module, new byte[] { 0x4C, 0x4D, 0x4E, 0x4F } }
        };

        /// <summary>
        /// For example, 4 or 5 gives the DAT filter, 6 gives CFG, and 1, 2, 3, 0 or any other byte
        /// gives XML.
        /// </summary>
        public static string GetFileFilter(byte CoreID)
        {
            if (CoreID == SIGMA_DAT_CORE_ID || CoreID == CODEC_DAT_CORE_ID)
            {
                return DATFileFilter;
            }
            return (CoreID == PUREPATH_CORE_ID) ? CFGFileFilter : XMLFileFilter;
        }

        #endregion
        //************************************************************

        private static readonly Anchor.Anchors[] CorrespondingAnchors = new Anchor.Anchors[]
        {
            Anchor.Anchors.FromMasterToSlave_I2C,
            Anchor.Anchors.FromMasterToSlave_SPI,
            Anchor.Anchors.FromMasterToSlave_CS
        };

        /// <summary>
        /// Holds I2C, SPI and CS in that order, so index i matches CorrespondingAnchors[i] and the
        /// constructor's Types[i]. Each anchor's Number equals its index.
        /// </summary>
        private readonly List<Anchor> ConnectionPointsList;
        /// <summary>
        /// Left at 0 when ModuleType is not in ModuleCoreIDs, because TryGetValue writes the
        /// default value.
        /// </summary>
        private readonly byte coreid;
        /// <summary>
        /// Both lists are only replaced whole, by ParseProjectFile or SetParameters, and never
        /// edited here.
        /// </summary>
        private List<DataTransfer> Transfers = new List<DataTransfer>();
        private List<DSPCell> Cells = new List<DSPCell>();

        public override byte CoreID
        {
            get { return coreid; }
        }

        public string ProjectFile { get; private set; }
        /// <summary>
        /// Stays 0 for modules without an address list unless SetBusAddress sets it.
        /// </summary>
        public byte BusAddress { get; private set; }

        public SchemaBlock_DSP(string moduletype, SchemaBlockTypes blocktype)
        {
            InitializeComponent();
            this.DataContext = this;
            ModuleType = moduletype;
            BlockType = blocktype;
            // ModuleType must be set before this lookup, and CoreID must be known before the file
            // filter is chosen below.
            ModuleCoreIDs.TryGetValue(ModuleType, out coreid);

            ConnectionPointsList = new List<Anchor>() { I2CPoint, SPIPoint, CSPoint };
            Anchor.Anchors[] Types = new Anchor.Anchors[]
            {
                Anchor.Anchors.FromSlaveToMaster_I2C,
                Anchor.Anchors.FromSlaveToMaster_SPI,
                Anchor.Anchors.FromSlaveToMaster_CS
            };
            for (int Index = 0; Index < ConnectionPointsList.Count; Index++)
            {
                ConnectionPointsList[Index].Number = Index;
                ConnectionPointsList[Index].Type = Types[Index];
                ConnectionPointsList[Index].IsActivated = true;
                // Every anchor reports presses to the base handler, which asks
                // GetAnchorConnectionNode for its node. Dispose removes these subscriptions.
                ConnectionPointsList[Index].AnchorConnection += ConnectionPoint_LeftButtonDown;
            }

            byte[] Addresses;
            if (ModuleBusAddresses.TryGetValue(ModuleType, out Addresses))
            {
                // Shows each address as two hex digits, for example 0x38 becomes "0x38". The list
                // index stays aligned with the byte array that BusAddressSelector_SelectionChanged
                // reads.
                BusAddressSelector.ItemsSource = Addresses.Select(a => "0x" + a.ToString("X2")).ToList();
                BusAddressSelector.Visibility = Visibility.Visible;
                BusAddressSelector.SelectedIndex = 0;
            }

            ProjectFileSelector.Filter = GetFileFilter(CoreID);
            // From here on, every file the user picks is parsed by ParseProjectFile, and its
            // result tells the selector whether the file succeeded.
            ProjectFileSelector.FileProcessingSet(ParseProjectFile);
        }

        //************************************************************
        #region Parameters

        public void GetParameters(out List<DataTransfer> BootTransfers, out List<DSPCell> DSPCells)
        {
            // These are the block's own lists, so later changes by the caller show up in the
            // block.
            BootTransfers = Transfers;
            DSPCells = Cells;
        }

        public void SetParameters(List<DataTransfer> BootTransfers, List<DSPCell> DSPCells)
        {
            Transfers = BootTransfers;
            Cells = DSPCells;
            // The selector counts as holding data if either list is non-empty, for example DAT
            // transfers with no cells.
            ProjectFileSelector.IsDataSet = (Transfers.Count != 0 || Cells.Count != 0);
        }

        public void SetBusAddress(byte NewBusAddress)
        {
            BusAddress = NewBusAddress;
            byte[] Addresses;
            if (ModuleBusAddresses.TryGetValue(ModuleType, out Addresses))
            {
                // An address that is not in the list gives -1 and clears the selection. The
                // selection handler ignores -1, so BusAddress keeps the value given here.
                BusAddressSelector.SelectedIndex = System.Array.IndexOf(Addresses, NewBusAddress);
            }
        }

        private void BusAddressSelector_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (BusAddressSelector.SelectedIndex != -1)
            {
                // Reads the byte at the selected index from the same array that filled
                // ItemsSource.
                BusAddress = ModuleBusAddresses[ModuleType][BusAddressSelector.SelectedIndex];
            }
        }

        /// <summary>
        /// The first file replaces what the block had, a later one updates it (placed cells whose
        /// titles remain keep their data). A file that fails leaves the block as it was.
        /// </summary>
        private DataFileSelector.ProcessResult ParseProjectFile(string File)
        {
            List<DataTransfer> NewTransfers;
            List<DSPCell> NewCells = new List<DSPCell>();
            bool IsParsed;
            // DAT and CFG parsers yield only transfers, so NewCells stays the empty list made
            // above. Only the XML path fills cells.
            if (CoreID == SIGMA_DAT_CORE_ID || CoreID == CODEC_DAT_CORE_ID)
            {
                IsParsed = DSPFile.ParseSigmaStudioDatFile(File, CoreID, out NewTransfers);
            }
            else if (CoreID == PUREPATH_CORE_ID)
            {
                IsParsed = DSPFile.ParsePurePathStudioCFGFile(File, out NewTransfers);
            }
            else
            {
                IsParsed = DSPFile.ParseSigmaStudioXMLFile(File, CoreID, out NewTransfers, out NewCells);
            }

            if (!IsParsed)
            {
                // Returns before any field is touched, so the transfers, cells and ProjectFile
                // from before are kept.
                return DataFileSelector.ProcessResult.FailedAndSave;
            }

            // Must be decided from the old lists, before they are replaced below. A first load
            // with both lists empty gives Replace.
            FileParseOption Option = (Transfers.Count == 0 && Cells.Count == 0) ? FileParseOption.Replace : FileParseOption.Update;
            foreach (DSPCell Cell in NewCells)
            {
                // Stamps each cell with the block's title as it stands at parse time, which ties
                // the cell to this DSP.
                Cell.DSPTitle = Title;
            }
            Transfers = NewTransfers;
            Cells = NewCells;
            ProjectFile = File;
            // After a DAT or CFG file, Cells is empty, so the block's earlier cells are dropped
            // and no event is raised.
            if (Cells.Count != 0)
            {
                FileParseEnd?.Invoke(Cells, Option);
            }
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

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Removes the handlers added in the constructor before the base clears
                // ConnectionHandler.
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
