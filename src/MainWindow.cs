/*
 * Hosts the main editor window: modules, DSP cells, control parts and LEDs dragged from tree views
 * onto a canvas (ProjectField) become schema blocks. The blocks can be wired with connections,
 * saved and loaded as projects, and turned into a boot image that is downloaded to a USB-attached
 * controller. ProjectField.Children holds all shared state: blocks and connections live there, and
 * the integer fields ActiveSchemaElementIndex and ControllerIndex are positions in it, so removals
 * must be followed by recomputing them. Parsed DSP parameter files fill DSPCells and DSPCellsTree
 * in parallel, and changes to the sets of DSP blocks or cell blocks are pushed to Reflex and LED
 * blocks. In combo mode the window keeps one part project per entry of the active selector;
 * picking an entry loads that part, and the combo download loads each part in turn to build its
 * image before combining them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ChipStudio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Values of ComboProjectType and of the combo file's Type field. BOOT_LINES is 0, the same
        /// as the "Boot lines" index in ProjectBootModesStrings, so the constructor and
        /// ComboProjectReset can pass the type straight to ProjectBootMode.SelectedIndex.
        /// </summary>
        internal const int COMBO_TYPE_BOOT_LINES = 0;
        internal const int COMBO_TYPE_STREAM_LR = 1;
        internal const int COMBO_TYPE_STREAM_LR_BCLK = 2;
        /// <summary>
        /// SubType values written to a combo file for the two audio-stream modes. For boot lines,
        /// SaveComboProject stores the line-count selector index in SubType instead.
        /// </summary>
        private const int COMBO_STREAM_SUBTYPE_LR = 0;
        private const int COMBO_STREAM_SUBTYPE_LR_BCLK = 1;
        /// <summary>
        /// Check period handed to USBPlugEvents together with USBMonitorFilter; its unit is
        /// whatever that class uses.
        /// </summary>
        private const byte USBMonitorCheckPeriod = 2;

        /// <summary>
        /// Text and type names come from application resources when the class is first used, so
        /// every key must exist in the application's resource dictionaries or FindResource throws.
        /// </summary>
        private static readonly string FileFilter = (string)Application.Current.FindResource("StudioFileFilter");
        private static readonly string ComboProjFilter = (string)Application.Current.FindResource("StudioComboProjFilter");
        private static readonly string WindowBaseTitle = (string)Application.Current.FindResource("WindowBaseTitle");
        private static readonly string ElementType_Connection = (string)Application.Current.FindResource("ElementTypeConnection");
        private static readonly string ElementType_Block = (string)Application.Current.FindResource("ElementTypeBlock");
        /// <summary>
        /// Runtime type names of block classes; OpenProject compares block.GetType().Name against
        /// these to decide how each loaded block is wired up.
        /// </summary>
        private static readonly string TypeSchemaBlock_RDC2_0051 = (string)Application.Current.FindResource("TypeSchemaBlock_RDC2_0051");
        private static readonly string TypeSchemaBlock_RDC2_0032 = (string)Application.Current.FindResource("TypeSchemaBlock_RDC2_0032");
        private static readonly string TypeSchemaBlock_REFLEX = (string)Application.Current.FindResource("TypeSchemaBlock_REFLEX");
        private static readonly string TypeSchemaBlock_DSP = (string)Application.Current.FindResource("TypeSchemaBlock_DSP");
        private static readonly string TypeSchemaBlock_Control = (string)Application.Current.FindResource("TypeSchemaBlock_Control");
        private static readonly string TypeSchemaBlock_DSPCell = (string)Application.Current.FindResource("TypeSchemaBlock_DSPCell");
        private static readonly string BlockTitleSeparator = (string)Application.Current.FindResource("BlockTitleSeparator");
        /// <summary>
        /// Module names double as tree item headers and as SchemaBlock.ModuleType, so
        /// ProjectField_Drop and TreeItem_MouseLeftButtonDown identify blocks by comparing header
        /// text to these.
        /// </summary>
        private static readonly string ResistorPart = (string)Application.Current.FindResource("ResistorPart");
        private static readonly string ButtonPart = (string)Application.Current.FindResource("ButtonPart");
        private static readonly string SwitchPart = (string)Application.Current.FindResource("SwitchPart");
        private static readonly string LEDPart = (string)Application.Current.FindResource("LEDPart");
        private static readonly string BypassableDSPCell_Module = (string)Application.Current.FindResource("BypassableDSPCell_Module");
        private static readonly string NotBypassableDSPCell_Module = (string)Application.Current.FindResource("NotBypassableDSPCell_Module");
        private static readonly string RDC2_0051_Module = (string)Application.Current.FindResource("RDC2_0051_Module");
        private static readonly string RDC2_0032_Module = (string)Application.Current.FindResource("RDC2_0032_Module");
        private static readonly string Reflex_Module = (string)Application.Current.FindResource("Reflex_Module");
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
        private static readonly string FileReadingError = (string)Application.Current.FindResource("FileReadingError");
        /// <summary>
        /// Separator used by ImportComboProject to split a path into folder and file name.
        /// </summary>
        private static readonly string FilePathSlash = (string)Application.Current.FindResource("FilePathSlash");

        /// <summary>
        /// Message box texts and captions for the duplicate, missing-controller, missing-file and
        /// mismatch cases.
        /// </summary>
        private static readonly string BlockDuplicateInfo = "Schema already contains selected block";
        private static readonly string BlockDuplicateInfoHeader = "Block duplicate";
        private static readonly string ControllerDuplicateInfo = "Schema can contain only one controller";
        private static readonly string ControllerDuplicateInfoHeader = "Controller duplicate";
        private static readonly string NoControllerInfo = "Controller is not connected";
        private static readonly string FileDoesnotExistInfoHeader = "File does not exist";
        private static readonly string ControllerMismatchInfoHeader = "Controller mismatch";

        /// <summary>
        /// Product pages for module tree items; TreeItem_MouseLeftButtonDown stores the one that
        /// matches the clicked header in the context menu item's Tag.
        /// </summary>
        private static readonly string RDC2_0051_WebPage = "https://www.shop.example/product/rdc2-0051-master";
        private static readonly string RDC2_0032_WebPage = "https://www.shop.example/product/rdc2-0032";
        private static readonly string Reflex_WebPage = "https://www.shop.example/product0/9000679327";
        private static readonly string RDC2_0027v1_WebPage = "https://www.shop.example/product/digital-signal-processors-rdc2-0027v1-2";
        private static readonly string RDC2_0027v3_WebPage = "https://www.shop.example/product/rdc2-0027v3";
        private static readonly string ADAU1761_WebPage = "https://www.shop.example/product/sigmadsp-adau1761";
        private static readonly string RDC2_0050_WebPage = "https://www.shop.example/product/rdc2-0050";
        private static readonly string AD1933_WebPage = "https://www.shop.example/product0/9000645565";
        private static readonly string AD1934_WebPage = "https://www.shop.example/product0/9000631599";
        private static readonly string AD1938_WebPage = "https://www.shop.example/product/ad1938-codec";
        private static readonly string RDC2_0059_WebPage = "https://www.shop.example/product0/9000636256";
        private static readonly string PCM5142_WebPage = "https://www.shop.example/product0/9000653097";
        private static readonly string PCM5242_WebPage = "https://www.shop.example/product0/9000651675";

        /// <summary>
        /// Number of boot lines (1 to 4) offered by BootLinesCountSelector. Its selected index
        /// picks the row of BootLinesStatesStrings, and the value itself goes to SetBootGpios and
        /// to the combo download sub-type.
        /// </summary>
        private static readonly int[] BootLinesCountStrings = new int[] { 1, 2, 3, 4 };
        /// <summary>
        /// Row k lists the 2^(k+1) line states for k+1 boot lines, so 1, 2, 3 and 4 lines give 2,
        /// 4, 8 and 16 combo parts. Unused lines are shown as "x".
        /// </summary>
        private static readonly string[][] BootLinesStatesStrings = new string[][]
        {
            new string[] { "x x x 0", "x x x 1" },
            new string[] { "x x 0 0", "x x 0 1", "x x 1 0", "x x 1 1" },
            new string[] { "x 0 0 0", "x 0 0 1", "x 0 1 0", "x 0 1 1", "x 1 0 0", "x 1 0 1", "x 1 1 0", "x 1 1 1" },
            new string[] { "0 0 0 0", "0 0 0 1", "0 0 1 0", "0 0 1 1", "0 1 0 0", "0 1 0 1", "0 1 1 0", "0 1 1 1",
                           "1 0 0 0", "1 0 0 1", "1 0 1 0", "1 0 1 1", "1 1 0 0", "1 1 0 1", "1 1 1 0", "1 1 1 1" }
        };
        /// <summary>
        /// Controllers a combo project can target. The combo file stores the name, not the index,
        /// and OpenComboProject maps it back by searching this array.
        /// </summary>
        private static readonly string[] ControllerStrings = new string[] { RDC2_0051_Module, RDC2_0032_Module };
        /// <summary>
        /// Index 0 selects boot-line combos and index 1 audio-stream combos;
        /// ProjectBootMode_SelectionChanged relies on that order.
        /// </summary>
        private static readonly string[] ProjectBootModesStrings = new string[] { "Boot lines", "Audio stream" };
        /// <summary>
        /// Used as the last entry of both rate lists, so each stream mode has one more combo part
        /// than it has real rates.
        /// </summary>
        private static readonly string UndefinedWord = "Undefined";
        /// <summary>
        /// Nine entries, so an LR-only stream combo holds nine part projects.
        /// </summary>
        private static readonly string[] LR_FreqStrings = new string[] { "44,1 kHz", "48 kHz", "88,2 kHz", "96 kHz", "176,4 kHz", "192 kHz", "352,8 kHz", "384 kHz", UndefinedWord };
        /// <summary>
        /// Twenty-one entries (4+4+3+3+2+2 rate/ratio pairs, two "any" rates and Undefined), so an
        /// LR-with-BCLK combo holds twenty-one parts.
        /// </summary>
        private static readonly string[] LRtoBCLKStrings = new string[]
        {
            "  44,1 кГц @ 32Fs", "  44,1 кГц @ 64Fs", "  44,1 кГц @ 128Fs", "  44,1 кГц @ 256Fs",
            "  48,0 кГц @ 32Fs", "  48,0 кГц @ 64Fs", "  48,0 кГц @ 128Fs", "  48,0 кГц @ 256Fs",
            "  88,2 кГц @ 32Fs", "  88,2 кГц @ 64Fs", "  88,2 кГц @ 128Fs",
            "  96,0 кГц @ 32Fs", "  96,0 кГц @ 64Fs", "  96,0 кГц @ 128Fs",
            "176,4 кГц @ 32Fs", "176,4 кГц @ 64Fs",
            "192,0 кГц @ 32Fs", "192,0 кГц @ 64Fs",
            "352,8 kHz @ any", "384,0 kHz @ any", UndefinedWord
        };
        /// <summary>
        /// Label text for the boot GPIOs of each controller, chosen in Controller_SelectionChanged.
        /// </summary>
        private static readonly string BootGPIOsRDC2_0051 = "GPIOs  4 5 8 9";
        private static readonly string BootGPIOsRDC2_0032 = "GPIOs  4 5 0 1";
        /// <summary>
        /// Hardware-ID fragment the plug monitor matches to recognise the controller's USB device.
        /// </summary>
        private static readonly string USBMonitorFilter = "VID_0483&PID_A210";
        /// <summary>
        /// The cross cursor marks that a connection is being drawn; the arrow returns when it ends
        /// or is cancelled.
        /// </summary>
        private static readonly Cursor PROJECT_FIELD_CURSOR_MAIN = Cursors.Arrow;
        private static readonly Cursor PROJECT_FIELD_CURSOR_CONNECTION_ACTIVE = Cursors.Cross;

        /// <summary>
        /// Tells LED and Reflex blocks whether their list of cells or DSPs is being built from
        /// scratch after a load (Init) or changed by one drop or removal (Add, Remove).
        /// </summary>
        public enum UpdateOptions : byte
        {
            Init = 0,
            Add = 1,
            Remove = 2,
        }

        /// <summary>
        /// One entry per DSP whose parameter file has been parsed, kept in the same order as the
        /// top-level items of DSPCellsTree so one index addresses both.
        /// </summary>
        private List<DSPCellsList> DSPCells;
        /// <summary>
        /// True between the first and second anchor click of a new connection; while true, the
        /// connection being drawn is the last child of ProjectField.
        /// </summary>
        private bool IsConnectionActive;
        /// <summary>
        /// Null means the canvas has no file yet, so SaveProject asks for a name first.
        /// </summary>
        private Project UserProject;
        /// <summary>
        /// Null means the combo project has no file yet, so SaveComboProject asks for a name first.
        /// </summary>
        private ComboProject UserComboProject;
        /// <summary>
        /// A single progress window is created once and shown and hidden for every download.
        /// </summary>
        private ProgressWindow ProgressBar;
        private bool combomode;
        /// <summary>
        /// Starts at 0, which is COMBO_TYPE_BOOT_LINES; the field default is what the constructor's
        /// first UpdateComboProjectsParts sees.
        /// </summary>
        private int ComboProjectType;
        /// <summary>
        /// Position in ProjectField.Children of the selected block or connection, or -1 for none.
        /// </summary>
        private int ActiveSchemaElementIndex = -1;
        /// <summary>
        /// Position in ProjectField.Children of the controller block, or -1 when the schema has
        /// none. Only one controller is allowed, and any removal before it makes this stale until
        /// it is re-found by IndexOf.
        /// </summary>
        private int ControllerIndex = -1;
        /// <summary>
        /// One entry per item of the active part selector; the selector's index addresses the part
        /// whose project name and image are used.
        /// </summary>
        private List<ComboProjectPart> ComboProjectParts = new List<ComboProjectPart>();
        /// <summary>
        /// Created with the field but started only at the end of the constructor, after its arrival
        /// and removal handlers are attached.
        /// </summary>
        private USBPlugEvents USBMonitor = new USBPlugEvents(USBMonitorFilter, USBMonitorCheckPeriod);
        /// <summary>
        /// False while a Reflex controller is in the schema, which cannot be used in combo mode.
        /// </summary>
        private bool iscombomodeallowed = true;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Bound through the window's DataContext; PropertyChanged is raised only when the value
        /// really changes.
        /// </summary>
        public bool ComboMode
        {
            get
            {
                return combomode;
            }
            set
            {
                if (combomode != value)
                {
                    combomode = value;
                    NotifyPropertyChanged("ComboMode");
                }
            }
        }

        /// <summary>
        /// Same change-only notification as ComboMode; drop, delete and load code set it according
        /// to the controller type.
        /// </summary>
        public bool IsComboModeAllowed
        {
            get
            {
                return iscombomodeallowed;
            }
            set
            {
                if (iscombomodeallowed != value)
                {
                    iscombomodeallowed = value;
                    NotifyPropertyChanged("IsComboModeAllowed");
                }
            }
        }

        /// <summary>
        /// Builds the window, fills the selectors, builds the initial combo part list, and connects
        /// the download driver and USB plug monitor.
        /// </summary>
        public MainWindow()
        {
            // Must run first: every named control used below is created by it.
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            this.DataContext = this;

            // Create lists that will contain read headers of DSP
            DSPCells = new List<DSPCellsList>();

            // Create file transfer status object

            ProgressBar = new ProgressWindow();

            // The driver's progress callback is expected in the 0 to 100 range set here.
            ProgressBar.Minimum = 0;
            ProgressBar.Maximum = 100;
            ProgressBar.Progress = ProgressBar.Minimum;

            // Preparing gui elements

            BootLinesCountSelector.ItemsSource = BootLinesCountStrings;
            // Initial selections are made before the SelectionChanged and Checked handlers below
            // are attached, so they open no part project and do not reset the canvas.
            BootLinesCountSelector.SelectedIndex = 0;
            // Row 0 matches the first line count (one line), giving two states.
            BootLinesStateSelector.ItemsSource = BootLinesStatesStrings[0];
            BootLinesStateSelector.SelectedIndex = 0;
            ControllerSelector.ItemsSource = ControllerStrings;
            ControllerSelector.SelectedIndex = 0;
            ProjectBootMode.ItemsSource = ProjectBootModesStrings;
            // ComboProjectType is still 0 here, so the boot-lines mode is selected.
            ProjectBootMode.SelectedIndex = ComboProjectType;
            LRFreqSelector.ItemsSource = LR_FreqStrings;
            LRFreqSelector.SelectedIndex = 0;
            LRandBCLKSelector.ItemsSource = LRtoBCLKStrings;
            LRandBCLKSelector.SelectedIndex = 0;
            // With one boot line selected, this creates two empty combo parts.
            UpdateComboProjectsParts();

            // Attached only after initial values are set; from here on every selection change may
            // load a part project or clear the canvas.
            BootLinesCountSelector.SelectionChanged += BootLinesCountSelector_SelectionChanged;
            BootLinesStateSelector.SelectionChanged += BootLinesStateSelector_SelectionChanged;
            ProjectBootMode.SelectionChanged += ProjectBootMode_SelectionChanged;
            LR_ModeBut.Checked += LR_ModeBut_Checked;
            LRFreqSelector.SelectionChanged += LRFreqSelector_SelectionChanged;
            LR_BCLK_ModeBut.Checked += LR_BCLK_ModeBut_Checked;
            LRandBCLKSelector.SelectionChanged += LRandBCLKSelector_SelectionChanged;

            // The driver reports progress through ShowProcessProgress and completion through
            // ProcessFinished, which also restarts the USB monitor.
            ControllerDriver.SetDownLoadActions(ShowProcessProgress, ProcessFinished);

            // Arrival and removal are forwarded to the controller block, if the schema has one.
            USBMonitor.AddArrivedEventHandler(ControllerConnectedEvent);
            USBMonitor.AddRemovedEventHandler(ControllerRemovedEvent);
            USBMonitor.Start();
        }

        /// <summary>
        /// Starts a drag from a tree item and, when the tree has a context menu, stores in its
        /// first item the product page that matches the item's header.
        /// </summary>
        private void TreeItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TreeViewItem item = e.Source as TreeViewItem;
            // Clicks on anything but a TreeViewItem start no drag.
            if (item == null)
            {
                return;
            }

            // Assumes the item sits two levels below its TreeView (tree, group item, this item);
            // the parent of the parent is the tree that owns the context menu.
            TreeView tree = (item.Parent as TreeViewItem).Parent as TreeView;
            if (tree.ContextMenu != null)
            {
                MenuItem menuItem = tree.ContextMenu.Items[0] as MenuItem;
                string header = item.Header.ToString();
                if (header == RDC2_0051_Module)
                {
                    menuItem.Tag = RDC2_0051_WebPage;
                }
                else if (header == RDC2_0032_Module)
                {
                    menuItem.Tag = RDC2_0032_WebPage;
                }
                else if (header == Reflex_Module)
                {
                    menuItem.Tag = Reflex_WebPage;
                }
                else if (header == RDC2_0027v1_Module)
                {
                    menuItem.Tag = RDC2_0027v1_WebPage;
                }
                else if (header == RDC2_0027v3_Module)
                {
                    menuItem.Tag = RDC2_0027v3_WebPage;
                }
                else if (header == RDC2_0027v2_Module)
                {
                    menuItem.Tag = RDC2_0027v1_WebPage;
                }
                else if (header == ADAU1761_Module)
                {
                    menuItem.Tag = ADAU1761_WebPage;
                }
                else if (header == RDC2_0050_Module)
                {
                    menuItem.Tag = RDC2_0050_WebPage;
                }
                else if (header == AD1933_Module)
                {
                    menuItem.Tag = AD1933_WebPage;
                }
                else if (header == AD1934_Module)
                {
                    menuItem.Tag = AD1934_WebPage;
                }
                else if (header == AD1938_Module)
                {
                    menuItem.Tag = AD1938_WebPage;
                }
                else if (header == RDC2_0059_Module)
                {
                    menuItem.Tag = RDC2_0059_WebPage;
                }
                else if (header == PCM5142_Module)
                {
                    menuItem.Tag = PCM5142_WebPage;
                }
                else if (header == PCM5242_Module)
                {
                    menuItem.Tag = PCM5242_WebPage;
                }
                else
                {
                    // Items with no product page clear the Tag, so Menu_GoToWebPage does nothing
                    // for them instead of opening the previously clicked module's page.
                    menuItem.Tag = null;
                }
            }

            // The TreeViewItem itself is the drag data; ProjectField_Drop reads it back by the
            // first format of the data object.
            DragDrop.DoDragDrop(item, item, DragDropEffects.Copy);
        }

        /// <summary>
        /// Turns a dropped tree item into a schema block at the drop point. Module headers choose
        /// the block class; any other header is treated as a DSP cell under its parent DSP node.
        /// </summary>
        private void ProjectField_Drop(object sender, DragEventArgs e)
        {
            // The data object was built from the TreeViewItem in TreeItem_MouseLeftButtonDown, so
            // its first format returns that item.
            TreeViewItem item = (TreeViewItem)e.Data.GetData(e.Data.GetFormats()[0]);
            if (item == null)
            {
                return;
            }

            Point dropPoint = e.GetPosition(ProjectField);
            string moduleType = item.Header.ToString();
            // Blocks of the same module are numbered by the lowest free SchemaIndex; if 0 and 2
            // are taken, the new block gets 1 and a title of module name, separator and 1.
            int blockIndex = GetSameBlockIndex(moduleType);
            string blockTitle = moduleType + BlockTitleSeparator + blockIndex.ToString();

            // Controller blocks are refused when the schema already has one, since ControllerIndex
            // can point to only one block.
            if (moduleType == RDC2_0051_Module)
            {
                if (IsControllerBlockInSchema())
                {
                    MessageBox.Show(ControllerDuplicateInfo, ControllerDuplicateInfoHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                SchemaBlock_RDC2_0051Rev2 controller = new SchemaBlock_RDC2_0051Rev2(moduleType, SchemaBlock.SchemaBlockTypes.Controller);
                controller.Title = blockTitle;
                controller.SubTitle = null;
                controller.SchemaIndex = blockIndex;
                controller.UpperLeftPoint = dropPoint;
                controller.AddConnectionEventHandler(AddConnectionNode);
                ProjectField.Children.Add(controller);
                // The block was just appended, so its index is the last position.
                ControllerIndex = ProjectField.Children.Count - 1;
                // Applies the combo boot GPIO settings (only in combo mode) and then matches the
                // block to the current plug state, so a controller already plugged in is reported
                // at once.
                UpdateControllerBootGpios();
                CheckUSBMonitorState();
                return;
            }

            if (moduleType == RDC2_0032_Module)
            {
                if (IsControllerBlockInSchema())
                {
                    MessageBox.Show(ControllerDuplicateInfo, ControllerDuplicateInfoHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                // The second controller module uses the same block class; only the module type
                // differs.
                SchemaBlock_RDC2_0051Rev2 controller = new SchemaBlock_RDC2_0051Rev2(moduleType, SchemaBlock.SchemaBlockTypes.Controller);
                controller.Title = blockTitle;
                controller.SubTitle = null;
                controller.SchemaIndex = blockIndex;
                controller.UpperLeftPoint = dropPoint;
                controller.AddConnectionEventHandler(AddConnectionNode);
                ProjectField.Children.Add(controller);
                ControllerIndex = ProjectField.Children.Count - 1;
                UpdateControllerBootGpios();
                CheckUSBMonitorState();
                return;
            }

            // The Reflex controller gets the current DSP blocks at creation and forbids combo mode
            // while it is in the schema.
            if (moduleType == Reflex_Module)
            {
                if (IsControllerBlockInSchema())
                {
                    MessageBox.Show(ControllerDuplicateInfo, ControllerDuplicateInfoHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                SchemaBlock_Reflex reflex = new SchemaBlock_Reflex(moduleType, SchemaBlock.SchemaBlockTypes.Controller);
                reflex.Title = blockTitle;
                reflex.SubTitle = null;
                reflex.SchemaIndex = blockIndex;
                reflex.UpperLeftPoint = dropPoint;
                reflex.AddConnectionEventHandler(AddConnectionNode);
                // Init hands over the whole current DSP list; later DSP drops and deletions reach
                // it through DSPsSetChanged.
                reflex.UpdateDSPBlockList(GetSchemaDSPs(), UpdateOptions.Init);
                ProjectField.Children.Add(reflex);
                ControllerIndex = ProjectField.Children.Count - 1;
                CheckUSBMonitorState();
                if (ComboMode)
                {
                    ComboMode = false;
                }
                IsComboModeAllowed = false;
                return;
            }

            // Every DSP or codec module becomes the same DSP block class, which may have any
            // number of copies.
            if (moduleType == RDC2_0027v1_Module || moduleType == RDC2_0027v2_Module || moduleType == RDC2_0027v3_Module ||
                moduleType == ADAU1761_Module || moduleType == RDC2_0050_Module || moduleType == AD1933_Module ||
                moduleType == AD1934_Module || moduleType == AD1938_Module || moduleType == RDC2_0059_Module ||
                moduleType == PCM5142_Module || moduleType == PCM5242_Module)
            {
                SchemaBlock_DSP dsp = new SchemaBlock_DSP(moduleType, SchemaBlock.SchemaBlockTypes.DSP_I2C);
                dsp.Title = blockTitle;
                dsp.SubTitle = null;
                dsp.SchemaIndex = blockIndex;
                dsp.UpperLeftPoint = dropPoint;
                // When a parameter file is parsed on this block, DSPFileParseEnd fills DSPCells
                // and the cell tree from it.
                dsp.FileParseEnd += DSPFileParseEnd;
                dsp.AddConnectionEventHandler(AddConnectionNode);
                ProjectField.Children.Add(dsp);
                // Tells a Reflex block in the schema, if any, that a DSP was added.
                DSPsSetChanged(UpdateOptions.Add);
                return;
            }

            // Resistor, button and switch parts share one block class and differ only in the block
            // type passed in.
            if (moduleType == ResistorPart || moduleType == ButtonPart || moduleType == SwitchPart)
            {
                SchemaBlock.SchemaBlockTypes controlType;
                if (moduleType == ResistorPart)
                {
                    controlType = SchemaBlock.SchemaBlockTypes.Resistor;
                }
                else if (moduleType == ButtonPart)
                {
                    controlType = SchemaBlock.SchemaBlockTypes.Key;
                }
                else
                {
                    controlType = SchemaBlock.SchemaBlockTypes.Switch;
                }

                SchemaBlock_Control control = new SchemaBlock_Control(moduleType, controlType);
                control.Title = blockTitle;
                control.SubTitle = null;
                control.SchemaIndex = blockIndex;
                control.UpperLeftPoint = dropPoint;
                control.AddConnectionEventHandler(AddConnectionNode);
                ProjectField.Children.Add(control);
                return;
            }

            // An LED starts with the full list of cell blocks in the schema; later cell changes
            // reach it through DSPCellsSetChanged.
            if (moduleType == LEDPart)
            {
                SchemaBlock_LED led = new SchemaBlock_LED(moduleType, SchemaBlock.SchemaBlockTypes.LED);
                led.Title = blockTitle;
                led.SubTitle = null;
                led.SchemaIndex = blockIndex;
                led.UpperLeftPoint = dropPoint;
                led.AddConnectionEventHandler(AddConnectionNode);
                led.UpdateEventBlockList(GetSchemaDSPCells(), UpdateOptions.Init);
                ProjectField.Children.Add(led);
                return;
            }

            // Reached only for cell items, whose parent tree node is headed by the DSP title. Both
            // lookups must succeed, since -1 results are used as indexes below.
            int dspIndex = GetDSPIndexInListByName((item.Parent as TreeViewItem).Header.ToString());
            int cellIndex = GetDSPCellIndexInDSPListByName(dspIndex, item.Header.ToString());
            string dspTitle = DSPCells[dspIndex].DSPBlocks[cellIndex].DSPTitle;
            string cellTitle = DSPCells[dspIndex].DSPBlocks[cellIndex].Title;

            // A cell may appear only once per DSP; a duplicate is refused and the existing block
            // is selected instead.
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                SchemaBlock block = ProjectField.Children[i] as SchemaBlock;
                if (block != null && block.Title == cellTitle && block.SubTitle == dspTitle)
                {
                    MessageBox.Show(BlockDuplicateInfo, BlockDuplicateInfoHeader, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    SelectElement(block);
                    return;
                }
            }

            // Analog cells get the analog block type; every other cell type is treated as
            // discrete.
            SchemaBlock.SchemaBlockTypes cellType = SchemaBlock.SchemaBlockTypes.DSPCellDiscrete;
            if (DSPCells[dspIndex].DSPBlocks[cellIndex].Type == DSPCell.DSPCellTypes.Analog)
            {
                cellType = SchemaBlock.SchemaBlockTypes.DSPCellAnalog;
            }

            // Bypassable cells use a different module name, which also separates their SchemaIndex
            // numbering from non-bypassable cells.
            string cellModule = NotBypassableDSPCell_Module;
            if (DSPCells[dspIndex].DSPBlocks[cellIndex].IsBypassable)
            {
                cellModule = BypassableDSPCell_Module;
            }

            SchemaBlock_DSPCell cell = new SchemaBlock_DSPCell(cellModule, cellType);
            // Unlike other blocks, a cell's title is the cell name and its subtitle the DSP name;
            // this pair is what the duplicate check and DSP removal match on.
            cell.Title = cellTitle;
            cell.SubTitle = dspTitle;
            cell.SchemaIndex = blockIndex;
            cell.UpperLeftPoint = dropPoint;
            cell.AddConnectionEventHandler(AddConnectionNode);
            cell.SetCellDescription(DSPCells[dspIndex].DSPBlocks[cellIndex]);
            ProjectField.Children.Add(cell);
            // Gives every LED block the new list of cells.
            DSPCellsSetChanged(UpdateOptions.Add);
        }

        /// <summary>
        /// Opens the USB device and passes the device info to the controller block. If the block
        /// does not accept it as connected, the device is closed again.
        /// </summary>
        private void ControllerConnectedEvent()
        {
            if (ControllerIndex != -1)
            {
                USB_device.Open();
                ISchemaController controller = ProjectField.Children[ControllerIndex] as ISchemaController;
                if (controller != null)
                {
                    byte[] deviceInfo = ControllerDriver.GetDeviceInfo();
                    controller.HWConnectedEventHandler(ref deviceInfo);
                    if (!controller.IsHWConnected)
                    {
                        USB_device.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Closes the device and tells the controller block the hardware is gone; it does nothing
        /// when the schema has no controller.
        /// </summary>
        private void ControllerRemovedEvent()
        {
            if (ControllerIndex != -1)
            {
                USB_device.Close();
                ISchemaController controller = ProjectField.Children[ControllerIndex] as ISchemaController;
                if (controller != null)
                {
                    controller.HWRemovedEventHandler();
                }
            }
        }

        /// <summary>
        /// Brings a newly placed or loaded controller block into line with the monitor's last known
        /// state.
        /// </summary>
        private void CheckUSBMonitorState()
        {
            if (USBMonitor.State == USBPlugEvents.DeviceStates.Arrived)
            {
                ControllerConnectedEvent();
                return;
            }
            ControllerRemovedEvent();
        }

        /// <summary>
        /// Sends the current list of cell blocks to every LED block; nothing is collected when the
        /// schema has no LEDs.
        /// </summary>
        private void DSPCellsSetChanged(UpdateOptions Option)
        {
            List<SchemaBlock_LED> leds = new List<SchemaBlock_LED>();
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                if (ProjectField.Children[i] is SchemaBlock_LED)
                {
                    leds.Add(ProjectField.Children[i] as SchemaBlock_LED);
                }
            }

            if (leds.Count != 0)
            {
                List<SchemaBlock_DSPCell> cells = GetSchemaDSPCells();
                foreach (SchemaBlock_LED led in leds)
                {
                    led.UpdateEventBlockList(cells, Option);
                }
            }
        }

        /// <summary>
        /// Sends the current DSP list to the first Reflex block found; with one controller at most,
        /// that is the only one.
        /// </summary>
        private void DSPsSetChanged(UpdateOptions Option)
        {
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                if (ProjectField.Children[i] is SchemaBlock_Reflex)
                {
                    (ProjectField.Children[i] as SchemaBlock_Reflex).UpdateDSPBlockList(GetSchemaDSPs(), Option);
                    return;
                }
            }
        }

        /// <summary>
        /// Collects the DSP cell blocks in their order on the canvas.
        /// </summary>
        private List<SchemaBlock_DSPCell> GetSchemaDSPCells()
        {
            List<SchemaBlock_DSPCell> cells = new List<SchemaBlock_DSPCell>();
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                if (ProjectField.Children[i] is SchemaBlock_DSPCell)
                {
                    cells.Add(ProjectField.Children[i] as SchemaBlock_DSPCell);
                }
            }
            return cells;
        }

        /// <summary>
        /// Collects the DSP blocks in their order on the canvas.
        /// </summary>
        private List<SchemaBlock_DSP> GetSchemaDSPs()
        {
            List<SchemaBlock_DSP> dsps = new List<SchemaBlock_DSP>();
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                if (ProjectField.Children[i] is SchemaBlock_DSP)
                {
                    dsps.Add(ProjectField.Children[i] as SchemaBlock_DSP);
                }
            }
            return dsps;
        }

        /// <summary>
        /// Handles a parsed DSP parameter file: adds the DSP to DSPCells and the tree, or refreshes
        /// an existing entry, and then lists the new cells. Replace drops every canvas block of
        /// that DSP, while Update keeps blocks whose cell still exists and refreshes their
        /// description.
        /// </summary>
        private void DSPFileParseEnd(List<DSPCell> CellList, SchemaBlock_DSP.FileParseOption Option)
        {
            // The DSP is identified by the first cell's DSPTitle, so CellList must not be empty;
            // OpenProject calls this only when cells were read.
            string dspTitle = CellList[0].DSPTitle;
            bool isNewDSP = true;
            int dspIndex = 0;

            // A DSP already in DSPCells is matched by name and refreshed in place.
            for (int i = 0; i < DSPCells.Count; i++)
            {
                if (DSPCells[i].Name == dspTitle)
                {
                    isNewDSP = false;
                    dspIndex = i;
                    break;
                }
            }

            // List and tree are appended together so the same index addresses both.
            if (isNewDSP)
            {
                DSPCells.Add(new DSPCellsList() { Name = dspTitle });
                DSPCellsTree.Items.Add(new TreeViewItem() { Header = dspTitle, IsExpanded = true });
                dspIndex = DSPCells.Count - 1;
            }
            else
            {
                // The removals below shift the children, so the selection is cleared first.
                SelectElement(null);
                // Held as an object reference so its index can be found again after the removals
                // below.
                UIElement controllerBlock = (ControllerIndex != -1) ? ProjectField.Children[ControllerIndex] : null;
                (DSPCellsTree.Items[dspIndex] as TreeViewItem).Items.Clear();

                // Replace empties the stored cells and removes every canvas block whose subtitle
                // is this DSP, along with its connections.
                if (Option == SchemaBlock_DSP.FileParseOption.Replace)
                {
                    DSPCells[dspIndex].DSPBlocks.Clear();
                    DeleteDSPCellsFromSchematic(dspTitle);
                }
                else if (Option == SchemaBlock_DSP.FileParseOption.Update)
                {
                    // Walks the old cells from the end because each one is removed from DSPBlocks
                    // at the bottom of the loop; when it finishes, DSPBlocks is empty and receives
                    // CellList below.
                    for (int cellIndex = DSPCells[dspIndex].DSPBlocks.Count - 1; cellIndex >= 0; cellIndex--)
                    {
                        bool isCellPresent = false;
                        int newCellIndex = 0;
                        // Looks for a new cell with the same title; newCellIndex is used only when
                        // one is found.
                        for (; newCellIndex < CellList.Count; newCellIndex++)
                        {
                            if (DSPCells[dspIndex].DSPBlocks[cellIndex].Title == CellList[newCellIndex].Title)
                            {
                                isCellPresent = true;
                                break;
                            }
                        }

                        // Finds the canvas block of this old cell. A cell that no longer exists
                        // loses its block and connections; one that still exists gets its new
                        // description.
                        for (int i = ProjectField.Children.Count - 1; i >= 0; i--)
                        {
                            SchemaBlock block = ProjectField.Children[i] as SchemaBlock;
                            if (block != null && block.SubTitle == dspTitle && block.Title == DSPCells[dspIndex].DSPBlocks[cellIndex].Title)
                            {
                                if (!isCellPresent)
                                {
                                    DeleteBlockConnections(block.FullName);
                                    ProjectField.Children.RemoveAt(i);
                                    DSPCellsSetChanged(UpdateOptions.Remove);
                                    break;
                                }
                                (block as SchemaBlock_DSPCell).SetCellDescription(CellList[newCellIndex]);
                                break;
                            }
                        }

                        DSPCells[dspIndex].DSPBlocks.RemoveAt(cellIndex);
                    }
                }

                // Removing cells and their connections shifts the children after them.
                if (ControllerIndex != -1)
                {
                    ControllerIndex = ProjectField.Children.IndexOf(controllerBlock);
                }
            }

            // After either branch the stored cells for this DSP are exactly CellList.
            DSPCells[dspIndex].DSPBlocks.AddRange(CellList);

            // The DSP's tree node is rebuilt from CellList; only controllable cells get the drag
            // handler, so only they can be dropped onto the canvas.
            foreach (DSPCell cell in CellList)
            {
                TreeViewItem cellItem = new TreeViewItem();
                cellItem.Header = cell.Title;
                if (cell.IsControllable)
                {
                    cellItem.PreviewMouseLeftButtonDown += TreeItem_MouseLeftButtonDown;
                }
                (DSPCellsTree.Items[dspIndex] as TreeViewItem).Items.Add(cellItem);
            }
        }

        /// <summary>
        /// Returns the smallest SchemaIndex not used by a block of the given module. With
        /// same-module blocks at 0, 1 and 3, the loop rejects 0, then 1, and returns 2; with none,
        /// it returns 0.
        /// </summary>
        private int GetSameBlockIndex(string ModuleType)
        {
            int index = 0;
            List<int> sameBlocks = new List<int>();

            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                ISchemaElement element = ProjectField.Children[i] as ISchemaElement;
                if (element is SchemaBlock && (element as SchemaBlock).ModuleType == ModuleType)
                {
                    sameBlocks.Add(i);
                }
            }

            bool isFree = false;
            while (!isFree)
            {
                isFree = true;
                for (int i = 0; i < sameBlocks.Count; i++)
                {
                    if ((ProjectField.Children[sameBlocks[i]] as SchemaBlock).SchemaIndex == index)
                    {
                        index++;
                        isFree = false;
                        break;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Returns the position of the named DSP in DSPCells, or -1 when no parsed DSP has that
        /// name.
        /// </summary>
        private int GetDSPIndexInListByName(string DSPTitle)
        {
            int index = -1;
            for (int i = 0; i < DSPCells.Count; i++)
            {
                if (DSPCells[i].Name == DSPTitle)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Returns the position of the named cell in one DSP's list, or -1; DSPIndex must be a
        /// valid index into DSPCells.
        /// </summary>
        private int GetDSPCellIndexInDSPListByName(int DSPIndex, string CellTitle)
        {
            int index = -1;
            for (int i = 0; i < DSPCells[DSPIndex].DSPBlocks.Count; i++)
            {
                if (DSPCells[DSPIndex].DSPBlocks[i].Title == CellTitle)
                {
                    index = i;
                    break;
                }
            }
            return index;
        }

        /// <summary>
        /// Clicks select the clicked element only while no connection is being drawn; during
        /// drawing, anchor clicks go to AddConnectionNode.
        /// </summary>
        private void ProjectField_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsConnectionActive)
            {
                SelectElement(e.Source as ISchemaElement);
            }
        }

        /// <summary>
        /// Deletes the selected element when the pointer is over the canvas. Deleting a block also
        /// removes its connections and, for a DSP block, all of its cells and its tree and list
        /// entries; affected LED and Reflex blocks are then told.
        /// </summary>
        private void DeleteKey_Press(object sender, RoutedEventArgs e)
        {
            if (ProjectField.IsMouseOver && ActiveSchemaElementIndex != -1)
            {
                ISchemaElement element = ProjectField.Children[ActiveSchemaElementIndex] as ISchemaElement;
                // Held as an object so ControllerIndex can be found again after removals shift the
                // children.
                UIElement controllerBlock = (ControllerIndex != -1) ? ProjectField.Children[ControllerIndex] : null;
                bool isDSPCellRemoved = false;
                bool isDSPRemoved = false;

                // Connections need no cleanup; only blocks carry related cells, connections or
                // controller state.
                if (element.ElementType == ElementType_Block)
                {
                    SchemaBlock block = element as SchemaBlock;
                    // A DSP block's title is the subtitle of its cells, so it is used to find and
                    // remove them.
                    if (block.BlockType == SchemaBlock.SchemaBlockTypes.DSP_I2C)
                    {
                        isDSPRemoved = true;
                        DeleteDSPCellsFromSchematic(block.Title);
                        for (int i = 0; i < DSPCells.Count; i++)
                        {
                            if (DSPCells[i].Name == block.Title)
                            {
                                DSPCells.RemoveAt(i);
                                DSPCellsTree.Items.RemoveAt(i);
                            }
                        }
                    }
                    else if (block.BlockType == SchemaBlock.SchemaBlockTypes.Controller)
                    {
                        // Deleting the Reflex controller lifts the ban on combo mode.
                        if (block.ModuleType == Reflex_Module)
                        {
                            IsComboModeAllowed = true;
                        }
                        ClearControllerIndex();
                    }

                    // Connections store the block's FullName, not its title.
                    DeleteBlockConnections(block.FullName);

                    if (block is SchemaBlock_DSPCell)
                    {
                        isDSPCellRemoved = true;
                    }
                    block.Dispose();
                }

                ProjectField.Children.RemoveAt(ActiveSchemaElementIndex);
                // Removing the element and its connections shifts the children after them.
                if (ControllerIndex != -1)
                {
                    ControllerIndex = ProjectField.Children.IndexOf(controllerBlock);
                }

                // LEDs and the Reflex block are told only after the element is gone, so their new
                // lists no longer contain it.
                if (isDSPCellRemoved)
                {
                    DSPCellsSetChanged(UpdateOptions.Remove);
                }

                if (isDSPRemoved)
                {
                    DSPsSetChanged(UpdateOptions.Remove);
                }

                GC.Collect();
                // The selection is dropped because the selected element no longer exists.
                ActiveBlockValueReset();
            }
        }

        /// <summary>
        /// Removes every connection with a node attached to the given block; callers pass the
        /// block's FullName. Children are walked from the end so removals do not shift the ones
        /// still to be checked, and each connection is removed once even if several of its nodes
        /// match.
        /// </summary>
        private void DeleteBlockConnections(string BlockTitle)
        {
            for (int i = ProjectField.Children.Count - 1; i >= 0; i--)
            {
                Connection connection = ProjectField.Children[i] as Connection;
                if (connection != null)
                {
                    for (int node = 0; node < connection.Nodes.Count; node++)
                    {
                        if (connection.Nodes[node].BlockName == BlockTitle)
                        {
                            ProjectField.Children.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes every block whose subtitle is the given DSP title, together with its
        /// connections, and tells LEDs after each cell removed.
        /// </summary>
        private void DeleteDSPCellsFromSchematic(string DSPTitle)
        {
            for (int i = ProjectField.Children.Count - 1; i >= 0; i--)
            {
                SchemaBlock block = ProjectField.Children[i] as SchemaBlock;
                bool isDSPCell = false;
                if (block != null && block.SubTitle == DSPTitle)
                {
                    DeleteBlockConnections(block.FullName);
                    if (block is SchemaBlock_DSPCell)
                    {
                        isDSPCell = true;
                    }
                    ProjectField.Children.RemoveAt(i);
                    if (isDSPCell)
                    {
                        DSPCellsSetChanged(UpdateOptions.Remove);
                    }
                }
            }
        }

        /// <summary>
        /// -1 marks that nothing is selected.
        /// </summary>
        private void ActiveBlockValueReset()
        {
            ActiveSchemaElementIndex = -1;
        }

        /// <summary>
        /// Clears the previous selection and selects the given block or connection, storing its
        /// position; null only clears.
        /// </summary>
        private void SelectElement(ISchemaElement Element)
        {
            if (ActiveSchemaElementIndex != -1)
            {
                (ProjectField.Children[ActiveSchemaElementIndex] as ISchemaElement).IsSelected = false;
                ActiveBlockValueReset();
            }

            if (Element != null)
            {
                if (Element.ElementType == ElementType_Block)
                {
                    ActiveSchemaElementIndex = ProjectField.Children.IndexOf(Element as SchemaBlock);
                }
                else if (Element.ElementType == ElementType_Connection)
                {
                    ActiveSchemaElementIndex = ProjectField.Children.IndexOf(Element as Connection);
                }
                (ProjectField.Children[ActiveSchemaElementIndex] as ISchemaElement).IsSelected = true;
            }
        }

        /// <summary>
        /// While the left button is held on a selected block, moves it and redraws its connections.
        /// While a connection is being drawn, moves that connection's loose end to the pointer.
        /// </summary>
        private void ProjectField_MouseMove(object sender, MouseEventArgs e)
        {
            Point position = e.GetPosition(ProjectField);

            if (!IsConnectionActive)
            {
                if (ActiveSchemaElementIndex != -1 && e.LeftButton == MouseButtonState.Pressed)
                {
                    SchemaBlock block = ProjectField.Children[ActiveSchemaElementIndex] as SchemaBlock;
                    if (block == null)
                    {
                        return;
                    }

                    // Keeps the grab point under the pointer: with the block grabbed at (10, 5)
                    // and the pointer at (200, 100), the upper-left corner goes to (190, 95).
                    Point clickPoint = block.ClickPoint();
                    position.X -= clickPoint.X;
                    position.Y -= clickPoint.Y;
                    block.UpperLeftPoint = position;
                    UpdateConnections(block);
                    return;
                }
            }
            else
            {
                // The connection being drawn is always the last child, since AddConnectionNode
                // appends it.
                Connection connection = ProjectField.Children[ProjectField.Children.Count - 1] as Connection;
                if (connection != null)
                {
                    LinePoint point = new LinePoint() { X = position.X, Y = position.Y };
                    // A node with no block and an empty anchor is the loose end that follows the
                    // pointer.
                    connection.Update(new ConnectionNode(null, 0, point, Anchor.Anchors.EMPTY));
                }
            }
        }

        /// <summary>
        /// Called by a block when one of its anchors is clicked. The first click starts a
        /// connection, and the second replaces its loose end with the clicked node and ends
        /// drawing.
        /// </summary>
        private void AddConnectionNode(ConnectionNode Node)
        {
            if (!IsConnectionActive)
            {
                Connection connection = new Connection();
                connection.AddNode(Node);
                // Each block restricts its anchors according to the starting node until the
                // connection is finished or cancelled.
                ApplyNodeFilterToAllBlocks(Node);
                // The second node starts at the same anchor point and is then moved by
                // ProjectField_MouseMove.
                connection.AddNode(new ConnectionNode(null, Node.AnchorNumber, Node.AnchorPoint, Anchor.Anchors.EMPTY));
                ProjectField.Children.Add(connection);
                // The unfinished connection is drawn below the blocks, and raised to 0 once
                // completed.
                Panel.SetZIndex(connection, -1);
                IsConnectionActive = true;
                // Right-click cancels only while drawing, so the handler is attached here and
                // detached when drawing ends.
                ProjectField.MouseRightButtonDown += ProjectField_MouseRightButtonDown;
                ProjectField_ChangeCursor(PROJECT_FIELD_CURSOR_CONNECTION_ACTIVE);
                return;
            }

            Connection activeConnection = ProjectField.Children[ProjectField.Children.Count - 1] as Connection;
            // Node 1 is the loose end added when drawing began.
            activeConnection.RemoveNodeAt(1);
            activeConnection.AddNode(Node);
            DiscardNodeFilterInAllBlocks();
            Panel.SetZIndex(activeConnection, 0);
            IsConnectionActive = false;
            ProjectField.MouseRightButtonDown -= ProjectField_MouseRightButtonDown;
            ProjectField_ChangeCursor(PROJECT_FIELD_CURSOR_MAIN);
        }

        /// <summary>
        /// Moves the end of every connection attached to the block to the block's current anchor
        /// position.
        /// </summary>
        private void UpdateConnections(SchemaBlock Block)
        {
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                Connection connection = ProjectField.Children[i] as Connection;
                if (connection != null)
                {
                    int anchorNumber = connection.GetAnchorNumberInBlock(Block.FullName);
                    if (anchorNumber != -1)
                    {
                        connection.Update(Block.GetAnchorConnectionNode(anchorNumber));
                    }
                }
            }
        }

        /// <summary>
        /// Passes the starting node to every block so each can limit which anchors accept the other
        /// end.
        /// </summary>
        private void ApplyNodeFilterToAllBlocks(ConnectionNode Node)
        {
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                SchemaBlock block = ProjectField.Children[i] as SchemaBlock;
                if (block != null)
                {
                    block.ApplyAnchorFilter(Node);
                }
            }
        }

        /// <summary>
        /// Lifts the anchor limits set by ApplyNodeFilterToAllBlocks.
        /// </summary>
        private void DiscardNodeFilterInAllBlocks()
        {
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                SchemaBlock block = ProjectField.Children[i] as SchemaBlock;
                if (block != null)
                {
                    block.DiscardAnchorFilter();
                }
            }
        }

        private void ProjectField_ChangeCursor(Cursor NewCursor)
        {
            ProjectField.Cursor = NewCursor;
        }

        /// <summary>
        /// Cancels drawing: the unfinished connection, which is the last child, is removed and the
        /// normal state restored.
        /// </summary>
        private void ProjectField_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsConnectionActive)
            {
                ProjectField.Children.RemoveAt(ProjectField.Children.Count - 1);
                DiscardNodeFilterInAllBlocks();
                IsConnectionActive = false;
                ProjectField.MouseRightButtonDown -= ProjectField_MouseRightButtonDown;
                ProjectField_ChangeCursor(PROJECT_FIELD_CURSOR_MAIN);
            }
        }

        private void SaveProject_Click(object sender, ExecutedRoutedEventArgs e)
        {
            SaveProject();
        }

        /// <summary>
        /// Clearing UserProject makes SaveProject ask for a new file name.
        /// </summary>
        private void SaveProjectAs_Click(object sender, RoutedEventArgs e)
        {
            UserProject = null;
            SaveProject();
        }

        private void OpenProject_Click(object sender, ExecutedRoutedEventArgs e)
        {
            OpenProject_Action();
        }

        /// <summary>
        /// Opens a chosen project and, in combo mode, assigns it to the selected combo part. It
        /// returns true whenever a file was chosen, even if reading it failed.
        /// </summary>
        private bool OpenProject_Action()
        {
            string fileName = OpenFileDialog(FileFilter);
            if (fileName != null)
            {
                OpenProject(fileName);
                if (ComboMode)
                {
                    ComboProjectPartSetName(fileName);
                    ComboPartProjectName.Text = fileName;
                }
                return true;
            }
            return false;
        }

        private void OpenComboProject_Click(object sender, RoutedEventArgs e)
        {
            string fileName = OpenFileDialog(ComboProjFilter);
            if (fileName != null)
            {
                OpenComboProject(fileName);
            }
        }

        /// <summary>
        /// Loads a project file onto a cleared canvas and rebuilds the state that is not stored
        /// with the blocks: handlers, controller position, DSPCells and the cell tree. On a read
        /// error the canvas is left unchanged.
        /// </summary>
        private void OpenProject(string ProjectName)
        {
            // UserProject is replaced before the read, so it points to the new file even when the
            // read fails.
            UserProject = new Project(ProjectName);
            List<ISchemaElement> elements = new List<ISchemaElement>();

            if (UserProject.Open(ref elements))
            {
                ChangeWindowTitle(ProjectName);
                ClearProjectField();

                foreach (ISchemaElement element in elements)
                {
                    if (element.ElementType == ElementType_Block)
                    {
                        SchemaBlock block = element as SchemaBlock;
                        // Restores SchemaIndex from the saved title so GetSameBlockIndex numbers
                        // new blocks correctly.
                        block.GetIndexFromTitle();
                        block.AddConnectionEventHandler(AddConnectionNode);

                        string typeName = block.GetType().Name;
                        if (typeName == TypeSchemaBlock_RDC2_0051 || typeName == TypeSchemaBlock_RDC2_0032)
                        {
                            // The block is added at the end of this loop iteration, so the current
                            // child count is its future index.
                            ControllerIndex = ProjectField.Children.Count;
                            IsComboModeAllowed = true;
                        }
                        else if (typeName == TypeSchemaBlock_REFLEX)
                        {
                            ControllerIndex = ProjectField.Children.Count;
                            IsComboModeAllowed = false;
                        }
                        else if (typeName == TypeSchemaBlock_DSP)
                        {
                            (block as SchemaBlock_DSP).FileParseEnd += DSPFileParseEnd;
                            // Cells stored with the DSP block are parsed again into DSPCells and
                            // the tree, so cell blocks later in the file can find their
                            // descriptions.
                            List<DataTransfer> transfers = new List<DataTransfer>();
                            List<DSPCell> cells = new List<DSPCell>();
                            (block as SchemaBlock_DSP).GetParameters(out transfers, out cells);
                            if (cells.Count != 0)
                            {
                                DSPFileParseEnd(cells, SchemaBlock_DSP.FileParseOption.Replace);
                            }
                        }
                        else if (typeName == TypeSchemaBlock_DSPCell)
                        {
                            // A cell block must come after its DSP block in the file; otherwise
                            // these lookups return -1 and the indexing below fails.
                            int dspIndex = GetDSPIndexInListByName(block.SubTitle);
                            int cellIndex = GetDSPCellIndexInDSPListByName(dspIndex, block.Title);
                            (block as SchemaBlock_DSPCell).SetCellDescription(DSPCells[dspIndex].DSPBlocks[cellIndex]);
                        }

                        ProjectField.Children.Add(block);
                    }
                    else if (element.ElementType == ElementType_Connection)
                    {
                        ProjectField.Children.Add(element as Connection);
                    }
                }

                // LEDs and the Reflex block get their full lists only once every block is on the
                // canvas.
                DSPCellsSetChanged(UpdateOptions.Init);
                DSPsSetChanged(UpdateOptions.Init);
                // Runs after ControllerIndex is set, then reports the current plug state to the
                // loaded controller.
                UpdateControllerBootGpios();
                CheckUSBMonitorState();
                return;
            }

            MessageBox.Show(FileReadingError, "", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Loads a combo file into the selectors and part list, then selects the first part so its
        /// project opens.
        /// </summary>
        private void OpenComboProject(string ProjectName)
        {
            UserComboProject = new ComboProject(ProjectName);
            ComboProjectParameters parameters = new ComboProjectParameters();
            List<ComboProjectPart> parts = new List<ComboProjectPart>();

            if (UserComboProject.Open(ref parameters, ref parts))
            {
                // Falls back to the first controller when the stored name matches none.
                ControllerSelector.SelectedIndex = 0;
                for (int i = 0; i < ControllerStrings.Length; i++)
                {
                    if (parameters.Controller == ControllerStrings[i])
                    {
                        ControllerSelector.SelectedIndex = i;
                        break;
                    }
                }

                ComboBox partSelector;
                if (parameters.Type == COMBO_TYPE_BOOT_LINES)
                {
                    ProjectBootMode.SelectedIndex = 0;
                    // Setting the count selector rebuilds the part list and the state selector's
                    // items through its SelectionChanged handler.
                    BootLinesCountSelector.SelectedIndex = parameters.SubType;
                    partSelector = BootLinesStateSelector;
                }
                else
                {
                    ProjectBootMode.SelectedIndex = 1;
                    if (parameters.SubType == COMBO_STREAM_SUBTYPE_LR)
                    {
                        LR_ModeBut.IsChecked = true;
                        partSelector = LRFreqSelector;
                    }
                    else
                    {
                        LR_BCLK_ModeBut.IsChecked = true;
                        partSelector = LRandBCLKSelector;
                    }
                }

                ComboMode = true;
                // Assigned after the selector changes above, whose handlers rebuild
                // ComboProjectParts, so the loaded parts are not overwritten.
                ComboProjectParts = parts;
                // Moving through -1 makes selecting 0 raise SelectionChanged even when 0 was
                // already selected, so part 0's project is opened now that ComboMode is true.
                partSelector.SelectedIndex = -1;
                partSelector.SelectedIndex = 0;
                return;
            }

            MessageBox.Show(FileReadingError, "", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Opens a combo file whose part projects were moved: each part path is replaced by a
        /// same-named .cspro file from the combo file's folder, the file is saved, and then opened.
        /// For a part path ending in "a.cspro" and a folder that contains "a.cspro", the part is
        /// pointed at the file in that folder.
        /// </summary>
        private void ImportComboProject_Click(object sender, RoutedEventArgs e)
        {
            string fileName = OpenFileDialog(ComboProjFilter);
            if (fileName != null)
            {
                UserComboProject = new ComboProject(fileName);
                ComboProjectParameters parameters = new ComboProjectParameters();
                List<ComboProjectPart> parts = new List<ComboProjectPart>();

                if (UserComboProject.Open(ref parameters, ref parts))
                {
                    int slashIndex = fileName.LastIndexOf(FilePathSlash);
                    // Lists the project files in the folder that holds the combo file.
                    string[] projectFiles = Directory.GetFiles(fileName.Remove(slashIndex), "*.cspro");

                    for (int i = 0; i < parts.Count; i++)
                    {
                        // Parts with no project keep no path; parts whose file name is not in the
                        // folder keep their old path.
                        if (parts[i].Name != null)
                        {
                            slashIndex = parts[i].Name.LastIndexOf(FilePathSlash);
                            string partFileName = parts[i].Name.Substring(slashIndex + 1);
                            foreach (string projectFile in projectFiles)
                            {
                                slashIndex = projectFile.LastIndexOf(FilePathSlash);
                                string projectFileName = projectFile.Substring(slashIndex + 1);
                                if (partFileName == projectFileName)
                                {
                                    parts[i].Name = projectFile;
                                    break;
                                }
                            }
                        }
                    }

                    UserComboProject.Save(parameters, parts);
                    OpenComboProject(fileName);
                }
            }
        }

        private void NewProject_Click(object sender, ExecutedRoutedEventArgs e)
        {
            NewProjectPrepare();
        }

        private void NewComboProject_Click(object sender, RoutedEventArgs e)
        {
            NewComboProjectPrepare();
        }

        /// <summary>
        /// Clears the canvas and forgets the project file, so the next save asks for a name.
        /// </summary>
        private void NewProjectPrepare()
        {
            Title = WindowBaseTitle;
            UserProject = null;
            ClearProjectField();
        }

        private void NewComboProjectPrepare()
        {
            // A new combo project has no file yet, and the fresh parts list keeps the selector
            // resets below from opening part projects of the previous combo.
            UserComboProject = null;
            UpdateComboProjectsParts();
            ComboProjectReset();
            NewProjectPrepare();
        }

        /// <summary>
        /// Asks for a file name when there is none yet; cancelling that dialog leaves UserProject
        /// null and nothing is saved. In combo mode the saved file becomes the selected part's
        /// project.
        /// </summary>
        private void SaveProject()
        {
            if (UserProject == null)
            {
                CreateNewProject();
            }

            if (UserProject != null)
            {
                UserProject.Save(ProjectField.Children);
                if (ComboMode)
                {
                    ComboProjectPartSetName(UserProject.Path);
                    ComboPartProjectName.Text = UserProject.Path;
                }
            }
        }

        private void SaveComboProject_Click(object sender, RoutedEventArgs e)
        {
            SaveComboProject();
        }

        private void SaveComboProjectAs_Click(object sender, RoutedEventArgs e)
        {
            // Clearing UserComboProject makes SaveComboProject ask for a new file name.
            UserComboProject = null;
            SaveComboProject();
        }

        /// <summary>
        /// Writes the controller, type, sub-type and part list to the combo file, asking for a name
        /// first when there is none; a cancelled dialog saves nothing.
        /// </summary>
        private void SaveComboProject()
        {
            if (UserComboProject == null)
            {
                CreateNewComboProject();
            }

            if (UserComboProject != null)
            {
                ComboProjectParameters parameters = new ComboProjectParameters();
                parameters.Controller = ControllerStrings[ControllerSelector.SelectedIndex];
                parameters.Type = ComboProjectType;
                if (ComboProjectType == COMBO_TYPE_BOOT_LINES)
                {
                    // For boot lines the sub-type is the count selector's index (0 to 3), which
                    // OpenComboProject writes back to the same selector.
                    parameters.SubType = BootLinesCountSelector.SelectedIndex;
                }
                else if (ComboProjectType == COMBO_TYPE_STREAM_LR)
                {
                    parameters.SubType = COMBO_STREAM_SUBTYPE_LR;
                }
                else
                {
                    parameters.SubType = COMBO_STREAM_SUBTYPE_LR_BCLK;
                }
                UserComboProject.Save(parameters, ComboProjectParts);
            }
        }

        /// <summary>
        /// Empties the canvas and every structure built from it, and allows combo mode again, since
        /// a Reflex controller may have been removed.
        /// </summary>
        private void ClearProjectField()
        {
            ProjectField.Children.Clear();
            DSPCells.Clear();
            DSPCellsTree.Items.Clear();
            ClearControllerIndex();
            ActiveBlockValueReset();
            IsComboModeAllowed = true;
            if (ComboMode)
            {
                ComboPartProjectName.Text = "";
            }
        }

        private void ClearControllerIndex()
        {
            ControllerIndex = -1;
        }

        /// <summary>
        /// Puts every combo selector back to its first entry; setting ProjectBootMode runs its
        /// handler, which rebuilds the part list and clears the canvas.
        /// </summary>
        private void ComboProjectReset()
        {
            ComboProjectType = COMBO_TYPE_BOOT_LINES;
            BootLinesCountSelector.SelectedIndex = 0;
            BootLinesStateSelector.SelectedIndex = 0;
            ControllerSelector.SelectedIndex = 0;
            ProjectBootMode.SelectedIndex = ComboProjectType;
            LRFreqSelector.SelectedIndex = 0;
            LRandBCLKSelector.SelectedIndex = 0;
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (ControllerIndex != -1)
            {
                ISchemaController controller = ProjectField.Children[ControllerIndex] as ISchemaController;
                if (controller != null && controller.IsHWConnected)
                {
                    // The plug monitor is stopped for the whole download. ProcessFinished restarts
                    // it once the driver reports the end; it restarts here when no image is made.
                    USBMonitor.Stop();
                    List<byte> image;
                    // A download starts only when the image builds without error; otherwise the
                    // monitor restarts here.
                    if (BootImage.Make(ProjectField.Children, out image) == BootImage.ErrorCodes.OK)
                    {
                        ProgressBar.Owner = this;
                        ProgressBar.Show();
                        ControllerDriver.DownloadStart(ref image, controller.MemoryPageSize);
                    }
                    else
                    {
                        USBMonitor.Start();
                    }
                }
                else
                {
                    MessageBox.Show(NoControllerInfo, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            else
            {
                MessageBox.Show(NoControllerInfo, "", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// True when any child is a controller block. Every child is assumed to implement
        /// ISchemaElement.
        /// </summary>
        private bool IsControllerBlockInSchema()
        {
            for (int i = 0; i < ProjectField.Children.Count; i++)
            {
                if ((ProjectField.Children[i] as ISchemaElement).ElementType == ElementType_Block &&
                    (ProjectField.Children[i] as SchemaBlock).BlockType == SchemaBlock.SchemaBlockTypes.Controller)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Called by the driver with values in the progress window's 0 to 100 range.
        /// </summary>
        private void ShowProcessProgress(double progress)
        {
            ProgressBar.Progress = progress;
        }

        /// <summary>
        /// Ends a download: hides the progress window, detaches the controller as if unplugged,
        /// marks the monitor state as removed, and restarts the monitor stopped before the
        /// download.
        /// </summary>
        private void ProcessFinished()
        {
            ProgressBar.Hide();
            ControllerRemovedEvent();
            USBMonitor.SetState(USBPlugEvents.DeviceStates.Removed);
            USBMonitor.Start();
        }

        private void CreateNewProject()
        {
            string fileName = CreateNewFileDialog(FileFilter);
            if (fileName != null)
            {
                UserProject = new Project(fileName);
                ChangeWindowTitle(fileName);
            }
        }

        private void CreateNewComboProject()
        {
            string fileName = CreateNewFileDialog(ComboProjFilter);
            if (fileName != null)
            {
                UserComboProject = new ComboProject(fileName);
            }
        }

        /// <summary>
        /// Returns the chosen file name, or null when the dialog is cancelled.
        /// </summary>
        private string CreateNewFileDialog(string Filter)
        {
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = Filter;
            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }
            return null;
        }

        /// <summary>
        /// Returns the chosen file name, or null when the dialog is cancelled.
        /// </summary>
        private string OpenFileDialog(string Filter)
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = Filter;
            if (dialog.ShowDialog() == true)
            {
                return dialog.FileName;
            }
            return null;
        }

        private void ChangeWindowTitle(string ProjectTitle)
        {
            Title = ProjectTitle + " - " + WindowBaseTitle;
        }

        /// <summary>
        /// Shuts down the progress window, the USB device and the monitor, and drops the monitor's
        /// handlers.
        /// </summary>
        private void WindowIsClosing(object sender, CancelEventArgs e)
        {
            ProgressBar.Close();
            USB_device.Close();
            USBMonitor.Stop();
            USBMonitor.ClearEventHandlers();
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow about = new AboutWindow();
            about.ShowDialog();
        }

        /// <summary>
        /// Starts the product page stored in the Tag by TreeItem_MouseLeftButtonDown; items without
        /// a page leave it null.
        /// </summary>
        private void Menu_GoToWebPage_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem).Tag != null)
            {
                System.Diagnostics.Process.Start((sender as MenuItem).Tag.ToString());
            }
        }

        /// <summary>
        /// Marking the event handled keeps the context menu closed for items that are not modules,
        /// such as parts and DSP cells.
        /// </summary>
        private void TreeViewMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            string header = (e.Source as TreeViewItem).Header.ToString();
            if (header != RDC2_0051_Module && header != RDC2_0032_Module && header != Reflex_Module &&
                header != RDC2_0027v1_Module && header != RDC2_0027v3_Module && header != RDC2_0027v2_Module &&
                header != ADAU1761_Module && header != RDC2_0050_Module && header != AD1933_Module &&
                header != AD1934_Module && header != AD1938_Module && header != RDC2_0059_Module &&
                header != PCM5142_Module && header != PCM5242_Module)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// A new line count rebuilds the combo parts, pushes the count to the controller and
        /// replaces the state list. Selecting state 0 then opens that part in combo mode.
        /// </summary>
        private void BootLinesCountSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (BootLinesCountSelector.SelectedIndex != -1)
            {
                UpdateComboProjectsParts();
                UpdateControllerBootGpios();
                BootLinesStateSelector.ItemsSource = BootLinesStatesStrings[BootLinesCountSelector.SelectedIndex];
                BootLinesStateSelector.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Reloads the current project from its file when it has a non-Reflex controller, which
        /// also runs UpdateControllerBootGpios for the loaded controller.
        /// </summary>
        private void ComboModeButton_Checked(object sender, RoutedEventArgs e)
        {
            if (ControllerIndex != -1 && (ProjectField.Children[ControllerIndex] as SchemaBlock).ModuleType != Reflex_Module && UserProject != null)
            {
                string projectPath = UserProject.Path;
                OpenProject(projectPath);
            }
        }

        private void BootLinesStateSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboPartChanged(BootLinesStateSelector);
        }

        /// <summary>
        /// Opens the selected part's project only in combo mode; an index of -1 is ignored, which
        /// the download and open code use to force a later change.
        /// </summary>
        private void ComboPartChanged(ComboBox ComboPartSelector)
        {
            if (ComboMode && ComboPartSelector.SelectedIndex != -1)
            {
                OpenComboPartProject(ComboPartSelector.SelectedIndex);
            }
        }

        /// <summary>
        /// Loads the project of the given combo part. If its file is missing, the user may pick a
        /// replacement or drop the part, and the combo file is saved either way; when nothing is
        /// loaded, the canvas is cleared.
        /// </summary>
        private void OpenComboPartProject(int index)
        {
            bool isOpened = false;

            if (ComboProjectParts[index].Name != null)
            {
                if (File.Exists(ComboProjectParts[index].Name))
                {
                    OpenProject(ComboProjectParts[index].Name);
                    ComboPartProjectName.Text = ComboProjectParts[index].Name;
                    isOpened = true;
                }
                else
                {
                    MessageBoxResult result = MessageBox.Show(FileDoesnotExistInfoHeader + ". Do you want to replace project?\n\r" + ComboProjectParts[index].Name,
                                                              FileDoesnotExistInfoHeader, MessageBoxButton.YesNo, MessageBoxImage.Hand);
                    if (result == MessageBoxResult.Yes)
                    {
                        // In combo mode OpenProject_Action also stores the picked file as this
                        // part's project name.
                        if (OpenProject_Action())
                        {
                            isOpened = true;
                        }
                        else
                        {
                            ComboProjectParts[index].Name = null;
                        }
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        ComboProjectParts[index].Name = null;
                    }
                    // Saved so the replacement or the removed name is kept in the combo file.
                    SaveComboProject();
                }
            }

            if (!isOpened)
            {
                NewProjectPrepare();
                ComboPartProjectName.Text = "";
            }
        }

        /// <summary>
        /// Replaces the part list with empty parts, one per entry of the active selector: 2, 4, 8
        /// or 16 for boot lines, 9 for LR and 21 for LR with BCLK. Part project names are lost, and
        /// the list is left unchanged when no line count is selected.
        /// </summary>
        private void UpdateComboProjectsParts()
        {
            int partsCount = -1;

            if (ComboProjectType == COMBO_TYPE_BOOT_LINES)
            {
                if (BootLinesCountSelector.SelectedIndex != -1)
                {
                    partsCount = BootLinesStatesStrings[BootLinesCountSelector.SelectedIndex].Length;
                }
            }
            else if (ComboProjectType == COMBO_TYPE_STREAM_LR)
            {
                partsCount = LR_FreqStrings.Length;
            }
            else
            {
                partsCount = LRtoBCLKStrings.Length;
            }

            if (partsCount != -1)
            {
                ComboProjectParts.Clear();
                for (int i = 0; i < partsCount; i++)
                {
                    ComboProjectPart part = new ComboProjectPart();
                    ComboProjectParts.Add(part);
                }
            }
        }

        /// <summary>
        /// Stores the project path in the part chosen by the active selector; that selector must
        /// have a selection.
        /// </summary>
        private void ComboProjectPartSetName(string NewName)
        {
            if (ComboProjectType == COMBO_TYPE_BOOT_LINES)
            {
                ComboProjectParts[BootLinesStateSelector.SelectedIndex].Name = NewName;
                return;
            }

            if (ComboProjectType == COMBO_TYPE_STREAM_LR)
            {
                ComboProjectParts[LRFreqSelector.SelectedIndex].Name = NewName;
                return;
            }

            ComboProjectParts[LRandBCLKSelector.SelectedIndex].Name = NewName;
        }

        /// <summary>
        /// In combo mode, passes the combo type and the number of boot lines (1 to 4, not the
        /// selector index) to the controller block.
        /// </summary>
        private void UpdateControllerBootGpios()
        {
            if (ControllerIndex != -1)
            {
                ISchemaController controller = ProjectField.Children[ControllerIndex] as ISchemaController;
                if (controller != null && ComboMode)
                {
                    controller.SetBootGpios(ComboProjectType, BootLinesCountStrings[BootLinesCountSelector.SelectedIndex]);
                }
            }
        }

        /// <summary>
        /// Selects each named part in turn so its project loads onto the canvas, builds that part's
        /// image, and then downloads all parts combined through the controller left loaded by the
        /// last part.
        /// </summary>
        private void DownLoadComboButton_Click(object sender, RoutedEventArgs e)
        {
            ComboBox partSelector = GetActiveComboPartSelector();
            // Moving through -1 makes selecting the first named part raise SelectionChanged even
            // if it was already selected.
            partSelector.SelectedIndex = -1;
            List<byte> image;

            for (int i = 0; i < ComboProjectParts.Count; i++)
            {
                if (ComboProjectParts[i].Name != null)
                {
                    partSelector.SelectedIndex = i;
                    if (ControllerIndex != -1)
                    {
                        string projectController = (ProjectField.Children[ControllerIndex] as SchemaBlock).ModuleType;
                        string comboController = ControllerStrings[ControllerSelector.SelectedIndex];
                        // The project's controller module name must contain the combo's controller
                        // name; otherwise the part is dropped from the combo.
                        if (projectController.IndexOf(comboController) != -1)
                        {
                            // A part's image is replaced only when the build succeeds; on failure
                            // it keeps its earlier contents.
                            if (BootImage.Make(ProjectField.Children, out image) == BootImage.ErrorCodes.OK)
                            {
                                ComboProjectParts[i].Image.Clear();
                                ComboProjectParts[i].Image.AddRange(image);
                            }
                        }
                        else
                        {
                            MessageBox.Show("Controller in project does not correspond to Combo project settings.\n\r Project will be removed from Combo Project\n\r" + ComboProjectParts[i].Name,
                                            ControllerMismatchInfoHeader, MessageBoxButton.OK, MessageBoxImage.Hand);
                            ComboProjectParts[i].Name = null;
                            NewProjectPrepare();
                            ComboPartProjectName.Text = "";
                        }
                    }
                }
            }

            if (ControllerIndex != -1)
            {
                ISchemaController controller = ProjectField.Children[ControllerIndex] as ISchemaController;
                if (controller != null && controller.IsHWConnected)
                {
                    USBMonitor.Stop();
                    // For boot lines the sub-type is the number of lines, so index 2 gives 3; the
                    // stream modes use their own sub-type values instead.
                    int subType = BootLinesCountStrings[BootLinesCountSelector.SelectedIndex];
                    if (ComboProjectType == COMBO_TYPE_STREAM_LR)
                    {
                        subType = COMBO_STREAM_SUBTYPE_LR;
                    }
                    else if (ComboProjectType == COMBO_TYPE_STREAM_LR_BCLK)
                    {
                        subType = COMBO_STREAM_SUBTYPE_LR_BCLK;
                    }
                    // The controller of the last loaded part receives the combined image; the
                    // monitor is restarted by ProcessFinished.
                    BootImage.CombineProjects(ComboProjectType, subType, ComboProjectParts, out image);
                    ProgressBar.Owner = this;
                    ProgressBar.Show();
                    ControllerDriver.DownloadStart(ref image, controller.MemoryPageSize);
                    return;
                }
                MessageBox.Show(NoControllerInfo, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            MessageBox.Show(NoControllerInfo, "", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        /// <summary>
        /// Copies the delegate first so a handler removed between the null check and the call
        /// cannot cause a null call.
        /// </summary>
        public void NotifyPropertyChanged(string PropertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(PropertyName));
            }
        }

        /// <summary>
        /// Switching between boot lines and audio stream enables the matching panel, takes the
        /// stream type from the radio buttons, and starts with a fresh part list and an empty
        /// canvas.
        /// </summary>
        private void ProjectBootMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProjectBootMode.SelectedIndex == 0)
            {
                ComboProjectType = COMBO_TYPE_BOOT_LINES;
                BootLinesView.IsEnabled = true;
                AudioStreamView.IsEnabled = false;
            }
            else
            {
                BootLinesView.IsEnabled = false;
                AudioStreamView.IsEnabled = true;
                if (LR_ModeBut.IsChecked == true)
                {
                    ComboProjectType = COMBO_TYPE_STREAM_LR;
                }
                else
                {
                    ComboProjectType = COMBO_TYPE_STREAM_LR_BCLK;
                }
            }
            UpdateComboProjectsParts();
            NewProjectPrepare();
        }

        /// <summary>
        /// Returns without changes while LRFreqSelector is still null; otherwise it selects LR-only
        /// mode, with a new part list and an empty canvas.
        /// </summary>
        private void LR_ModeBut_Checked(object sender, RoutedEventArgs e)
        {
            if (LRFreqSelector != null)
            {
                LRFreqSelector.IsEnabled = true;
                LRandBCLKSelector.IsEnabled = false;
                ComboProjectType = COMBO_TYPE_STREAM_LR;
                UpdateComboProjectsParts();
                UpdateControllerBootGpios();
                NewProjectPrepare();
            }
        }

        /// <summary>
        /// Same as LR_ModeBut_Checked, but for the LR-with-BCLK mode and its selector.
        /// </summary>
        private void LR_BCLK_ModeBut_Checked(object sender, RoutedEventArgs e)
        {
            if (LRFreqSelector != null)
            {
                LRFreqSelector.IsEnabled = false;
                LRandBCLKSelector.IsEnabled = true;
                ComboProjectType = COMBO_TYPE_STREAM_LR_BCLK;
                UpdateComboProjectsParts();
                UpdateControllerBootGpios();
                NewProjectPrepare();
            }
        }

        private void LRFreqSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboPartChanged(LRFreqSelector);
        }

        private void LRandBCLKSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboPartChanged(LRandBCLKSelector);
        }

        /// <summary>
        /// Shows the boot GPIOs of the selected controller; anything other than the first
        /// controller gets the second label.
        /// </summary>
        private void Controller_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ControllerSelector.SelectedIndex != -1)
            {
                if (ControllerStrings[ControllerSelector.SelectedIndex] == RDC2_0051_Module)
                {
                    BootGPIOLabel.Content = BootGPIOsRDC2_0051;
                    return;
                }
                BootGPIOLabel.Content = BootGPIOsRDC2_0032;
            }
        }

        /// <summary>
        /// Returns the selector whose index addresses ComboProjectParts for the current combo type.
        /// </summary>
        private ComboBox GetActiveComboPartSelector()
        {
            if (ComboProjectType == COMBO_TYPE_BOOT_LINES)
            {
                return BootLinesStateSelector;
            }

            if (ComboProjectType == COMBO_TYPE_STREAM_LR)
            {
                return LRFreqSelector;
            }

            return LRandBCLKSelector;
        }
    }
}
