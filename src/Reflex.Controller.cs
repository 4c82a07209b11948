/*
 * Builds a controller block for the schema canvas with eleven connection lines in three groups:
 * four GPIOs, four more GPIOs whose last one is the LED line, and I2C, SPI and CS interface lines.
 * It also keeps boot settings for each speaker configuration and a set of USB descriptor values.
 * The constructor creates the lines and fills GPIOLines and CorrespondingAnchors as parallel
 * arrays. When a line's function changes, its FunctionChanged handler updates both arrays, and
 * ApplyAnchorFilter reads them while a cable is dragged. UpdateDSPBlockList sizes every
 * SpeakerConf.DSPList to the DSP blocks, and ParseBootFile then stores parsed boot data in the
 * entry chosen by the two selectors.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;

namespace ChipStudio
{
    public partial class SchemaBlock_Reflex : SchemaBlock, ISchemaController
    {
        //************************************************************
        #region Constants
        //************************************************************

        private const int GPIO_NOT_ACTIVE_STRING_INDEX = 0;
        /// <summary>
        /// These indexes point into GPIO_Functions and are also the function indexes that the
        /// anchor tables below are looked up by, so all of these arrays must keep the same order.
        /// </summary>
        private const int GPIO_CHIP_SELECT_STRING_INDEX = 1;

        private const int GPIO_FUNCTION_LENGTH = 70;
        private const int GPIO_TITLE_LENGTH = 10;
        private const int INTERFACE_TITLE_LENGTH = 20;

        /// <summary>
        /// The group counts fix the anchor numbering: group 1 takes numbers 0 to 3, group 2 takes 4
        /// to 7, and the interface group takes 8 to 10. GetGPIOFunctions and SetGPIOFunctions walk
        /// the lines in this same flat order.
        /// </summary>
        private const int GPIOS_GROUP_1_GPIO_COUNT = 4;
        private const int GPIOS_GROUP_2_GPIO_COUNT = 4;
        private const int DSPI_GROUP_GPIO_COUNT = 3;
        private const int GPIO_GROUPS_COUNT = 3;

        private const int GPIOS_GROUP_1_INDEX = 0;
        private const int GPIOS_GROUP_2_INDEX = 1;
        private const int DSPI_GROUP_INDEX = 2;

        /// <summary>
        /// The number of the LED line within the numbering that starts at group 1, which makes it
        /// the fourth and last line of group 2 (7 - 4 = 3).
        /// </summary>
        private const int LED_GPIO_INDEX = 7;
        private const int LED_GPIO_DEFAULT_FUNC = 1;
        private const int GPIO_4_5_6_DEFAULT_FUNC = 2;

        public const int SPEAKER_CONFIGURATION_COUNT = 10;
        public const int USB_VID_INDEX = 0;
        public const int USB_PID_INDEX = 1;

        private static readonly byte Reflex_ID = (byte)Application.Current.FindResource("Reflex_ID");

        private static readonly string LEDGpioTitle = (string)Application.Current.FindResource("GPIO_LED");
        private static readonly string GPIO_NOT_ACTIVE = (string)Application.Current.FindResource("GPIO_NOT_ACTIVE");
        private static readonly string GPIO_ACTIVE = (string)Application.Current.FindResource("GPIO_ACTIVE");
        private static readonly string GPIO_CHIP_SELECT = (string)Application.Current.FindResource("GPIO_CHIP_SELECT");
        private static readonly string FirmwareWord = (string)Application.Current.FindResource("FirmwareWord");
        private static readonly string MemoryChip = (string)Application.Current.FindResource("MemoryChip");
        private static readonly string MemoryDetected = (string)Application.Current.FindResource("MemoryDetected");
        private static readonly string MemoryNotDetected = (string)Application.Current.FindResource("MemoryNotDetected");
        private static readonly string Interace_I2C = (string)Application.Current.FindResource("Interace_I2C");
        private static readonly string Interace_SPI = (string)Application.Current.FindResource("Interace_SPI");
        private static readonly string Interace_CS = (string)Application.Current.FindResource("Interace_CS");

        private static readonly string GPIO_EVENT = "EVENT";

        private static readonly string[] GPIO_Functions = new string[] { GPIO_NOT_ACTIVE, GPIO_CHIP_SELECT, GPIO_EVENT };
        private static readonly string[] LED_Functions = new string[] { GPIO_NOT_ACTIVE, GPIO_EVENT };
        private static readonly string[] GPIO_Activity = new string[] { GPIO_NOT_ACTIVE, GPIO_ACTIVE };
        private static readonly string[] Interface_Titles = new string[] { Interace_I2C, Interace_SPI, Interace_CS };
        private static readonly string[] BootFlow_Titles = new string[] { "Default project", "Custom project" };

        public static readonly string[] SpeakerConfigurations = new string[]
            {
                "Stereo 2.0 32 bit",
                "Stereo 2.0",
                "Stereo 3.1",
                "Quadro 4.0",
				"Surround 7.1",

                "Stereo 2.0 32 bit TDM",
                "Stereo 2.0 TDM",
                "Stereo 3.1 TDM",
                "Quadro 4.0 TDM",
	            "Surround 7.1 TDM"
            };

        /// <summary>
        /// This table is indexed by function index and gives the anchor type of a group 1 or group
        /// 2 line. Only the chip select function gives a real anchor; the other functions give
        /// EMPTY.
        /// </summary>
        private static readonly Anchor.Anchors[] GPIOAnchor = new Anchor.Anchors[] 
        { 
            Anchor.Anchors.EMPTY,
            Anchor.Anchors.FromMasterToSlave_CS,
            Anchor.Anchors.EMPTY
        };
        /// <summary>
        /// This table runs parallel to GPIOAnchor and gives the anchor type that the line on the
        /// other block must carry for a cable to be accepted.
        /// </summary>
        private static readonly Anchor.Anchors[] GPIOCorrespondingAnchor = new Anchor.Anchors[]
        {
            Anchor.Anchors.EMPTY,
            Anchor.Anchors.FromSlaveToMaster_CS,
            Anchor.Anchors.EMPTY
        };
        /// <summary>
        /// Has two entries to match LED_Functions. Both keep the default enum value, so the LED
        /// line gets the same anchor type whichever function is picked.
        /// </summary>
        private static readonly Anchor.Anchors[] LEDAnchor = new Anchor.Anchors[2];
        /// <summary>
        /// This table is indexed first by interface (I2C, SPI, CS, as in Interface_Titles) and then
        /// by activity. Activity 0 gives EMPTY and activity 1 gives the master side anchor.
        /// </summary>
        private static readonly Anchor.Anchors[][] InterfaceAnchor = new Anchor.Anchors[][]
        {
            new Anchor.Anchors[] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromMasterToSlave_I2C},
            new Anchor.Anchors[] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromMasterToSlave_SPI},
            new Anchor.Anchors[] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromMasterToSlave_CS}
        };
        /// <summary>
        /// The slave side counterpart of InterfaceAnchor, with the same indexing, used when
        /// filtering which lines a foreign cable end may reach.
        /// </summary>
        private static readonly Anchor.Anchors[][] InterfaceCorrespondingAnchor = new Anchor.Anchors[][]
        {
            new Anchor.Anchors[] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_I2C},
            new Anchor.Anchors[] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_SPI},
            new Anchor.Anchors[] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_CS}
        };

        //************************************************************
        #endregion
        //************************************************************

        private List<Anchor.Anchors>[] CorrespondingAnchors = new List<Anchor.Anchors>[GPIO_GROUPS_COUNT];

        /// <summary>
        /// Set only by the HW connected and removed handlers, and read through IsHWConnected.
        /// </summary>
        private bool Ishwconnected = false;

        private const ushort ICPageSize = 128;
        private DSPSelectorItems DSPSelectorList = new DSPSelectorItems();

        /// <summary>
        /// Edited only through copies (see USBSetButton_Click, GetUSBInfo and SetUSBInfo), so no
        /// outside reference to this instance is handed out.
        /// </summary>
        private USBDeviceInfo USBInfo = new USBDeviceInfo(SPEAKER_CONFIGURATION_COUNT);
        /// <summary>
        /// Holds one entry for each SpeakerConfigurations item. SpeakerConfSelector.SelectedIndex
        /// picks the entry that the boot controls read and write.
        /// </summary>
        private SpeakerConf[] AudioConfigs = new SpeakerConf[SPEAKER_CONFIGURATION_COUNT];


        /// <summary>
        /// Read only by UpdateDSPBlockList under UpdateOptions.Init, where it becomes the initial
        /// DSP selection.
        /// </summary>
        public int DefaultDSPBlockIndex { get; set; }

        public bool IsHWConnected
        {
            get { return Ishwconnected; }
        }

        public ushort MemoryPageSize
        {
            get { return ICPageSize; }
        }

        public override byte CoreID
        {
            get { return Reflex_ID; }
        }

        //************************************************************
        #region GPIOLines

        public List<GPIO>[] GPIOLines = new List<GPIO>[GPIO_GROUPS_COUNT];

        #endregion
        //************************************************************
        #region Constructor

        public SchemaBlock_Reflex(string moduletype, SchemaBlock.SchemaBlockTypes blocktype)
        {
            this.InitializeComponent();
            // Binding to itself lets the XAML reach this block's own properties.
            this.DataContext = this; // Binding

            this.ModuleType = moduletype;
            this.BlockType = blocktype;

            // Each group needs an empty line list and a matching anchor list before the loops
            // below add to them by position.
            for (int Line = 0; Line < GPIO_GROUPS_COUNT; Line++)
            {
                GPIOLines[Line] = new List<GPIO>();

                CorrespondingAnchors[Line] = new List<Anchor.Anchors>();
            }
            
            // First GPIO interface
            for (int GpioIndex = 0; GpioIndex < GPIOS_GROUP_1_GPIO_COUNT; GpioIndex++)
            {
                GPIO NewLine = new GPIO();
                // The title doubles as the key for GPIO_1_Function_Changed, which parses it back
                // to a list index, so it must stay the decimal index within the group.
                NewLine.Title = GpioIndex.ToString();
                NewLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                NewLine.TitleLength = GPIO_TITLE_LENGTH;

                NewLine.Function.ItemsSource = GPIO_Functions;
                // SelectedIndex is set before FunctionChanged is subscribed, so the handler does
                // not run for these defaults. The anchor fields are therefore filled by hand to
                // match the not active function.
                NewLine.Function.SelectedIndex = 0;

                NewLine.ConnectionPoint.Number = GpioIndex;
                NewLine.ConnectionPoint.Type = GPIOAnchor[GPIO_NOT_ACTIVE_STRING_INDEX];

                NewLine.FunctionChanged += new GPIO.FunctionChangedEventHandler(GPIO_1_Function_Changed);
                NewLine.FlipHorizontal();

                GPIOLines[GPIOS_GROUP_1_INDEX].Add(NewLine);
                CorrespondingAnchors[GPIOS_GROUP_1_INDEX].Add(GPIOCorrespondingAnchor[GPIO_NOT_ACTIVE_STRING_INDEX]);
            }
            GPIOsItems_1.ItemsSource = GPIOLines[GPIOS_GROUP_1_INDEX];

            // Second GPIO interface
            for (int GpioIndex = 0; GpioIndex < GPIOS_GROUP_2_GPIO_COUNT; GpioIndex++)
            {
                GPIO NewLine = new GPIO();
                // Titles continue from group 1 ("4" to "7"). GPIO_2_Function_Changed subtracts the
                // group 1 count to get back to the list index, for example "6" gives 2.
                NewLine.Title = (GPIOS_GROUP_1_GPIO_COUNT + GpioIndex).ToString();
                NewLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                NewLine.TitleLength = INTERFACE_TITLE_LENGTH;

                NewLine.Function.ItemsSource = GPIO_Functions;
                NewLine.Function.SelectedIndex = 0;

                NewLine.ConnectionPoint.Number = GPIOS_GROUP_1_GPIO_COUNT + GpioIndex;
                NewLine.ConnectionPoint.Type = GPIOAnchor[GPIO_NOT_ACTIVE_STRING_INDEX];

                if (GPIOS_GROUP_1_GPIO_COUNT + GpioIndex == GPIOS_GROUP_1_GPIO_COUNT)
                {
                    NewLine.Function.SelectedIndex = GPIO_4_5_6_DEFAULT_FUNC;
                }
                else if (GPIOS_GROUP_1_GPIO_COUNT + GpioIndex == GPIOS_GROUP_1_GPIO_COUNT + 1)
                {
                    NewLine.Function.SelectedIndex = GPIO_4_5_6_DEFAULT_FUNC;
                }
                else if (GPIOS_GROUP_1_GPIO_COUNT + GpioIndex == GPIOS_GROUP_1_GPIO_COUNT + 2)
                {
                    NewLine.Function.SelectedIndex = GPIO_4_5_6_DEFAULT_FUNC;
                }
                else if (GPIOS_GROUP_1_GPIO_COUNT + GpioIndex == LED_GPIO_INDEX)
                {
                    // The LED line gets a non-numeric title, and GPIO_2_Function_Changed uses that
                    // title to tell it apart from the other lines.
                    NewLine.Title = LEDGpioTitle;
                    NewLine.Function.ItemsSource = LED_Functions;
                    NewLine.Function.SelectedIndex = LED_GPIO_DEFAULT_FUNC;
                    NewLine.ConnectionPoint.Type = LEDAnchor[GPIO_NOT_ACTIVE_STRING_INDEX];
                }
                
                NewLine.IsActive = false;
                NewLine.FunctionChanged += new GPIO.FunctionChangedEventHandler(GPIO_2_Function_Changed);

                GPIOLines[GPIOS_GROUP_2_INDEX].Add(NewLine);

                // The LED line's accepted anchor comes from LEDAnchor so that it matches its own
                // anchor table. All other lines use the GPIO corresponding table.
                if(GPIOS_GROUP_1_GPIO_COUNT + GpioIndex == LED_GPIO_INDEX)
                {
                    CorrespondingAnchors[GPIOS_GROUP_2_INDEX].Add(LEDAnchor[GPIO_NOT_ACTIVE_STRING_INDEX]);
                }
                else
                {
                    CorrespondingAnchors[GPIOS_GROUP_2_INDEX].Add(GPIOCorrespondingAnchor[GPIO_NOT_ACTIVE_STRING_INDEX]);
                }

            }
            GPIOsItems_2.ItemsSource = GPIOLines[GPIOS_GROUP_2_INDEX];
            
            // DSP interfaces (I2C, SPI, CS)
            for(int DSPInterfaceIndex = 0; DSPInterfaceIndex < DSPI_GROUP_GPIO_COUNT; DSPInterfaceIndex++)
            {
                GPIO NewLine = new GPIO();
                NewLine.Title = Interface_Titles[DSPInterfaceIndex];
                NewLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                NewLine.TitleLength = INTERFACE_TITLE_LENGTH;

                NewLine.Function.ItemsSource = GPIO_Activity;
                NewLine.Function.SelectedIndex = 0;

                // Interface lines continue the anchor numbering after both GPIO groups, so they
                // get 8, 9 and 10.
                NewLine.ConnectionPoint.Number = GPIOS_GROUP_1_GPIO_COUNT + GPIOS_GROUP_2_GPIO_COUNT + DSPInterfaceIndex;
                NewLine.ConnectionPoint.Type = InterfaceAnchor[DSPInterfaceIndex][GPIO_NOT_ACTIVE_STRING_INDEX];

                NewLine.FunctionChanged += new GPIO.FunctionChangedEventHandler(DSPInterfaceFunction_Changed);
                NewLine.FlipHorizontal();

                GPIOLines[DSPI_GROUP_INDEX].Add(NewLine);
                CorrespondingAnchors[DSPI_GROUP_INDEX].Add(InterfaceCorrespondingAnchor[DSPInterfaceIndex][GPIO_NOT_ACTIVE_STRING_INDEX]);
            }
            DSPInterfacesItems.ItemsSource = GPIOLines[DSPI_GROUP_INDEX];

            // Connect anchors
            foreach (List<GPIO> Group in GPIOLines)
            {
                // Every line of every group reports anchor clicks to the same handler. Dispose
                // removes these subscriptions again.
                foreach (GPIO Line in Group)
                {
                    Line.ConnectionPoint.AnchorConnection += new Anchor.AnchorConnectionEventHandler(ConnectionPoint_LeftButtonDown);
                }
            }

            // Initialize audio configs
            for(int ConfigIndex = 0; ConfigIndex < SPEAKER_CONFIGURATION_COUNT; ConfigIndex++)
            {
                AudioConfigs[ConfigIndex] = new SpeakerConf();
            }

            // SpeakerConfSelector is given index 0 before the boot controls read AudioConfigs[0],
            // so the controls start out showing the first configuration.
            SpeakerConfSelector.ItemsSource = SpeakerConfigurations;
            SpeakerConfSelector.SelectedIndex = 0;

            BootFlowSelector.ItemsSource = BootFlow_Titles;
            BootFlowSelector.SelectedIndex = AudioConfigs[0].BootFlow;
            BootCheckBox.IsChecked = AudioConfigs[0].IsBootActive;

            // Puts the block into its disconnected look (orange name, firmware and memory text)
            // until a matching USB packet arrives.
            HWRemovedEventHandler();

            // BootFileSelector hands each chosen file to ParseBootFile, and the ProcessResult
            // returned decides what the selector keeps.
            BootFileSelector.FileProcessingSet(ParseBootFile);
        }

        #endregion
        //************************************************************
        #region Interface methods

        public void UpdateDSPBlockList(List<SchemaBlock_DSP> Blocks, MainWindow.UpdateOptions Option)
        {
            // The selection is saved first because rebuilding the item list clears it. It is
            // adjusted below so the same DSP stays selected after a removal.
            int PreviousSelectedIndex = DSPSelector.SelectedIndex;

            // Clearing the source first makes the later assignment a real change even when Names
            // is the same list object.
            DSPSelector.ItemsSource = null;

            List<SchemaBlock_DSP> TempBlocks = new List<SchemaBlock_DSP>();
            TempBlocks.AddRange(Blocks);

            // Init takes in every block, Add takes in only the last element of Blocks, and Remove
            // drops one entry. In each case, every SpeakerConf.DSPList gains or loses an entry at
            // the same position as DSPSelectorList, which keeps the two index-aligned.
            if (Option == MainWindow.UpdateOptions.Init)
            {
                for (int BlockIndex = 0; BlockIndex < TempBlocks.Count; BlockIndex++)
                {
                    DSPSelectorList.Add(TempBlocks[BlockIndex].FullName, TempBlocks[BlockIndex].ProjectFile, TempBlocks[BlockIndex].CoreID);

                    foreach (SpeakerConf Conf in AudioConfigs)
                    {
                        Conf.DSPList.Add(new SpeakerDSP());
                    }
                }

                PreviousSelectedIndex = DefaultDSPBlockIndex;
            }
            else if(Option == MainWindow.UpdateOptions.Add)
            {              
                // The newly added block is expected to be the last element of Blocks.
                DSPSelectorList.Add(TempBlocks[TempBlocks.Count - 1].FullName, TempBlocks[TempBlocks.Count - 1].ProjectFile, TempBlocks[TempBlocks.Count - 1].CoreID);

                foreach (SpeakerConf Conf in AudioConfigs)
                {
                    Conf.DSPList.Add(new SpeakerDSP());
                }

            }
            else if(Option == MainWindow.UpdateOptions.Remove)
            {
                bool DeletedFromList = false;
                
                // Finds the first position where the remaining blocks and the stored names differ,
                // which is where the removed block was. For example, with names [A, B, C] and
                // blocks [A, C], the names differ at index 1, so B is removed, and a selection of
                // 2 moves to 1.
                for (int BlockIndex = 0; BlockIndex < TempBlocks.Count; BlockIndex++)
                {
                    if (TempBlocks[BlockIndex].FullName != DSPSelectorList.Names[BlockIndex])
                    {
                        DSPSelectorList.RemoveAt(BlockIndex);

                        foreach (SpeakerConf Conf in AudioConfigs)
                        {
                            Conf.DSPList.RemoveAt(BlockIndex);
                        }

                        // If the removed DSP was the selected one, the selection falls back to the
                        // first DSP.
                        if (PreviousSelectedIndex == BlockIndex)
                        {
                            PreviousSelectedIndex = 0;
                        }
                        else if (PreviousSelectedIndex > BlockIndex)
                        {
                            PreviousSelectedIndex--;
                        }

                        DeletedFromList = true;
                        break;
                    }
                }

                // No difference means the last entry was removed. If that entry was selected, the
                // selection moves to the new last entry.
                if (!DeletedFromList)
                {
                    if (PreviousSelectedIndex == DSPSelectorList.Names.Count - 1)
                    {
                        PreviousSelectedIndex--;
                    }
                    DSPSelectorList.RemoveAt(DSPSelectorList.Names.Count - 1);

                    foreach (SpeakerConf Conf in AudioConfigs)
                    {
                        // Names.Count is read after DSPSelectorList.RemoveAt. When Names and
                        // DSPList were the same length, this index is the last DSPList entry.
                        Conf.DSPList.RemoveAt(DSPSelectorList.Names.Count);
                    }
                }
            }

            // The handler is detached while the source changes so the temporary selection does not
            // reach BootFileSelector. It is attached again before the final SelectedIndex
            // assignment so that assignment can update the filter and data state.
            DSPSelector.SelectionChanged -= DSPSelector_SelectionChanged;
            DSPSelector.ItemsSource = DSPSelectorList.Names;
            // With no earlier selection and at least one DSP, the first DSP is picked, and its
            // file filter is applied right away.
            if (PreviousSelectedIndex == -1 && DSPSelectorList.Names.Count != 0)
            {
                PreviousSelectedIndex = 0;
                BootFileSelector.Filter = DSPSelectorList.FileFilters[PreviousSelectedIndex];
            }
            DSPSelector.SelectionChanged += DSPSelector_SelectionChanged;

            DSPSelector.SelectedIndex = PreviousSelectedIndex;
        }

        /// <summary>
        /// Hands out a fresh copy so the caller cannot change this block's USBInfo through the
        /// result.
        /// </summary>
        public void GetUSBInfo(out USBDeviceInfo Result)
        {
            Result = new USBDeviceInfo(SPEAKER_CONFIGURATION_COUNT);
            USBDeviceInfo.Copy(ref this.USBInfo, ref Result);
        }

        public void SetUSBInfo(ref USBDeviceInfo NewInfo)
        {
            // Copies the values in, so later changes to NewInfo do not reach this block.
            USBDeviceInfo.Copy(ref NewInfo, ref this.USBInfo);
        }
        
        public void SetBootGpios(int BootType, int BootGpioCount)
        {
            
        }

        public void GetStartDelay(out int TimPSC, out int TimARR)
        {
            TimPSC = 0;
            TimARR = 0;
        }

        public void GetStartDelayParams(out bool IsDelayActive, out int DelayIndex)
        {
            DelayIndex = 0;
            IsDelayActive = false;
        }

        public void SetStartDelayParams(bool IsDelayActive, int DelayIndex)
        {
            
        }

        /// <summary>
        /// Works on the DSP currently selected within the current speaker configuration. The parser
        /// is chosen by that DSP's core ID: DAT files for the two DAT core IDs, PurePath config
        /// files for the PurePath ID, and SigmaStudio XML for every other ID.
        /// </summary>
        private DataFileSelector.ProcessResult ParseBootFile(string BootFile)
        {
            List<DataTransfer> NewData;
            bool IsSuccessfullyCompleted = true;
            // With no DSP block there is no DSP to take the file.
            if (DSPSelector.SelectedIndex == -1)
            {
                // With no DSP selected there is no entry to hold the data, so the selector is told
                // to clear the file.
                return DataFileSelector.ProcessResult.FailedAndClear;
            }
            // DSP_IDs is index-aligned with Names, so the selector index picks the core ID of the
            // shown DSP.
            byte CoreID = DSPSelectorList.DSP_IDs[DSPSelector.SelectedIndex];
            if (CoreID == SchemaBlock_DSP.SIGMA_DAT_CORE_ID || CoreID == SchemaBlock_DSP.CODEC_DAT_CORE_ID)
            {
                // Parse DAT file
                if (!DSPFile.ParseSigmaStudioDatFile(BootFile, CoreID, out NewData))
                {
                    IsSuccessfullyCompleted = false;
                }
            }
            else if(CoreID == SchemaBlock_DSP.PUREPATH_CORE_ID)
            {
                // Parse PPSCFG file
                if (!DSPFile.ParsePurePathStudioCFGFile(BootFile, out NewData))
                {
                    IsSuccessfullyCompleted = false;
                }
            }
            else
            {
                // Parse XML file
                List<DSPCell> Cells;
                if(!DSPFile.ParseSigmaStudioXMLFile(BootFile, CoreID, out NewData, out Cells))
                {
                    IsSuccessfullyCompleted = false;
                }
            }

            if (!IsSuccessfullyCompleted)
            {
                // On a failed parse, the data count decides the result: no data gives
                // FailedAndClear and some data gives FailedAndSave. The stored boot sequence is
                // left unchanged either way.
                if (NewData.Count == 0) 
                {
                    return DataFileSelector.ProcessResult.FailedAndClear;
                }
                return DataFileSelector.ProcessResult.FailedAndSave;
            }

            // The parsed transfers replace the boot sequence of the selected DSP within the
            // selected speaker configuration, which makes IsBootDataSet true once the list is
            // non-empty.
            AudioConfigs[SpeakerConfSelector.SelectedIndex].DSPList[DSPSelector.SelectedIndex].BootSequence = NewData;

            return DataFileSelector.ProcessResult.Success;
        }

        #endregion
        //************************************************************
        #region Check preclusion cable connections

        // Set exceed preclusions for active GPIOs and update anchor type and corresponding anchor type in depending on function
        private void GPIO_1_Function_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            // The title is parsed back to the line's index in group 1. A title that is not a
            // number leaves both anchor fields unchanged.
            int GPIONumber;
            if(Int32.TryParse(GPIOTitle, out GPIONumber))
            {
                if (NewFunctionIndex == GPIO_CHIP_SELECT_STRING_INDEX)
                {
                    GPIOLines[GPIOS_GROUP_1_INDEX][GPIONumber].IsConnectable = true;
                }
                else
                {
                    GPIOLines[GPIOS_GROUP_1_INDEX][GPIONumber].IsConnectable = false;
                }

                // The line's own anchor and its accepted anchor are both looked up by the function
                // index. Only chip select (index 1) gives FromMasterToSlave_CS and
                // FromSlaveToMaster_CS; the other functions give EMPTY.
                GPIOLines[GPIOS_GROUP_1_INDEX][GPIONumber].ConnectionPoint.Type = GPIOAnchor[NewFunctionIndex];

                CorrespondingAnchors[GPIOS_GROUP_1_INDEX][GPIONumber] = GPIOCorrespondingAnchor[NewFunctionIndex];
            }
        }

        private void GPIO_2_Function_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            // -1 marks a title that is neither a number nor the LED title, and such a title skips
            // the anchor update below.
            int GPIONumber = -1;
            if (Int32.TryParse(GPIOTitle, out GPIONumber))
            {
                // Subtracting the group 1 count turns the shown number into the list index, so
                // title "5" gives index 1.
                GPIONumber -= GPIOS_GROUP_1_GPIO_COUNT;
                if (NewFunctionIndex == GPIO_CHIP_SELECT_STRING_INDEX)
                {
                    GPIOLines[GPIOS_GROUP_2_INDEX][GPIONumber].IsConnectable = true;
                }
                else
                {
                    GPIOLines[GPIOS_GROUP_2_INDEX][GPIONumber].IsConnectable = false;
                }
            }
            else if (GPIOTitle == LEDGpioTitle)
            {
                // The LED line keeps its IsConnectable setting and only gets its anchor fields
                // from LEDAnchor. Its index in group 2 is 7 - 4 = 3.
                GPIONumber = LED_GPIO_INDEX - GPIOS_GROUP_1_GPIO_COUNT;
            }

            if (GPIONumber != -1)
            {
                GPIOLines[GPIOS_GROUP_2_INDEX][GPIONumber].ConnectionPoint.Type = (GPIOTitle == LEDGpioTitle) ? LEDAnchor[NewFunctionIndex] : GPIOAnchor[NewFunctionIndex];

                CorrespondingAnchors[GPIOS_GROUP_2_INDEX][GPIONumber] = (GPIOTitle == LEDGpioTitle) ? LEDAnchor[NewFunctionIndex] : GPIOCorrespondingAnchor[NewFunctionIndex];
            }
        }

        private void DSPInterfaceFunction_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            // The interface line is found by its title's position in Interface_Titles, so 0 is
            // I2C, 1 is SPI and 2 is CS.
            int GPIONumber = Array.IndexOf(Interface_Titles, GPIOTitle);
            if (GPIONumber != -1)
            {
                // Marking the line connectable while active lets ApplyAnchorFilter consider it,
                // and the anchor pair then becomes FromMasterToSlave_X on this block and
                // FromSlaveToMaster_X for the other end.
                LineFunction_Changed(GPIOLines[DSPI_GROUP_INDEX][GPIONumber], NewFunctionIndex);

                GPIOLines[DSPI_GROUP_INDEX][GPIONumber].ConnectionPoint.Type =
                    InterfaceAnchor[GPIONumber][NewFunctionIndex];

                CorrespondingAnchors[DSPI_GROUP_INDEX][GPIONumber] = InterfaceCorrespondingAnchor[GPIONumber][NewFunctionIndex];
            }
        }

        private void LineFunction_Changed(GPIO Line, int NewFunctionIndex)
        {
            // A line counts as connectable when any function other than not active (index 0) is
            // selected.
            if (NewFunctionIndex != GPIO_NOT_ACTIVE_STRING_INDEX)
            {
                Line.IsConnectable = true;
            }
            else
            {
                Line.IsConnectable = false;
            }
        }

        // Anchor filter
        public override void ApplyAnchorFilter(ConnectionNode Node)
        {
            // The branch depends on which block the dragged cable started from. For another
            // block's anchor, this block leaves enabled only the connectable lines whose accepted
            // anchor equals the node's type; a slave I2C anchor, for example, leaves only an
            // active I2C line. Lines that are not connectable are never filtered out.
            if (this.FullName != Node.BlockName)
            {
                for(int GroupIndex = 0; GroupIndex < GPIO_GROUPS_COUNT; GroupIndex++)
                {
                    for (int LineIndex = 0; LineIndex < GPIOLines[GroupIndex].Count; LineIndex++)
                    {
                        if (GPIOLines[GroupIndex][LineIndex].IsConnectable && Node.AnchorType != CorrespondingAnchors[GroupIndex][LineIndex])
                        {
                            GPIOLines[GroupIndex][LineIndex].ConnectionPoint.IsFilteredOut = true;
                        }
                    }
                }
            }
            else
            {
                // When the drag started on this block, every other connectable line is filtered
                // out, leaving only the anchor with the node's number.
                for (int GroupIndex = 0; GroupIndex < GPIO_GROUPS_COUNT; GroupIndex++)
                {
                    for (int LineIndex = 0; LineIndex < GPIOLines[GroupIndex].Count; LineIndex++)
                    {
                        if (GPIOLines[GroupIndex][LineIndex].IsConnectable && Node.AnchorNumber != GPIOLines[GroupIndex][LineIndex].ConnectionPoint.Number)
                        {
                            GPIOLines[GroupIndex][LineIndex].ConnectionPoint.IsFilteredOut = true;
                        }
                    }
                }
            }
        }

        public override void DiscardAnchorFilter()
        {
            // Clears the filter flag on every line of every group, undoing ApplyAnchorFilter
            // whichever branch set it.
            for(int GroupIndex = 0; GroupIndex < GPIO_GROUPS_COUNT; GroupIndex++)
            {
                for (int LineIndex = 0; LineIndex < GPIOLines[GroupIndex].Count; LineIndex++)
                {
                    if (GPIOLines[GroupIndex][LineIndex].ConnectionPoint.IsFilteredOut)
                    {
                        GPIOLines[GroupIndex][LineIndex].ConnectionPoint.IsFilteredOut = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns one selected index per line in the flat anchor order: group 1, then group 2,
        /// then the interfaces, giving 11 entries.
        /// </summary>
        public override List<int> GetGPIOFunctions()
        {
            List<int> FunctionList = new List<int>();
            
            foreach (List<GPIO> Group in GPIOLines)
            {
                foreach (GPIO Line in Group)
                {
                    FunctionList.Add(Line.Function.SelectedIndex);
                }
            }

            return FunctionList;
        }

        /// <summary>
        /// The reverse of GetGPIOFunctions; entries past the end of FuncList leave their lines as
        /// they are. Each selection raises FunctionChanged, so the anchors follow.
        /// </summary>
        public override void SetGPIOFunctions(List<int> FuncList)
        {
            int FunctionIndex = 0;
            foreach (List<GPIO> Group in GPIOLines)
            {
                foreach (GPIO Line in Group)
                {
                    if (FunctionIndex < FuncList.Count)
                    {
                        Line.Function.SelectedIndex = FuncList[FunctionIndex];
                    }
                    FunctionIndex++;
                }
            }
        }

        /// <summary>
        /// The boot setup of each speaker configuration, in SpeakerConfigurations order; the
        /// DSPList of each holds the DSPs in the order of the DSP blocks on the canvas.
        /// </summary>
        public SpeakerConf[] GetSpeakerConfigurations()
        {
            // Returns the live array, so changes the caller makes to it reach this block directly.
            return AudioConfigs;
        }

        #endregion
        //************************************************************
        #region Anchors

        public override ConnectionNode GetAnchorConnectionNode(int AnchorNumber)
        {
            // Searches all groups for the line carrying the given anchor number and returns null
            // when no line carries it.
            foreach (List<GPIO> Group in GPIOLines)
            {
                foreach (GPIO Line in Group)
                {
                    if (Line.ConnectionPoint.Number == AnchorNumber)
                    {
                        // The node records this block's name, so that ApplyAnchorFilter can later
                        // tell whether a drag started here.
                        return new ConnectionNode(this.FullName, AnchorNumber, Line.ConnectionPoint.RelativeCenter, Line.ConnectionPoint.Type);
                    }
                }
            }
            return null;
        }

        public override void UpdateConnectionPoints()
        {
            // Anchor centres are measured relative to the block's parent visual. When the parent
            // is not a Visual, the stored centres are left as they are.
            Visual VisualBlock = this.Parent as Visual;
            if (VisualBlock != null)
            {
                foreach (List<GPIO> Group in GPIOLines)
                {
                    foreach (GPIO Line in Group)
                    {
                        Line.ConnectionPoint.UpdateCenterRelativeTo(VisualBlock);
                    }
                }
            }
        }

        #endregion
        //************************************************************
        #region Boot

        private void DSPIsBooted_Checked(object sender, RoutedEventArgs e)
        {
            BootFlowSelector.IsEnabled = true;
            // The boot file panel is enabled only for a flow other than index 0 ("Default
            // project"), which matches the rule in BootFlowSelector_SelectionChanged.
            if (BootFlowSelector.SelectedIndex != 0)
            {
                BootSetPanel.IsEnabled = true;
            }
            // Each boot control writes into the configuration currently shown in
            // SpeakerConfSelector.
            AudioConfigs[SpeakerConfSelector.SelectedIndex].IsBootActive = true;
        }

        private void DSPIsBooted_UnChecked(object sender, RoutedEventArgs e)
        {
            BootFlowSelector.IsEnabled = false;
            if (BootFlowSelector.SelectedIndex != 0)
            {
                BootSetPanel.IsEnabled = false;
            }
            AudioConfigs[SpeakerConfSelector.SelectedIndex].IsBootActive = false;
        }

        private void BootFlowSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (BootFlowSelector.SelectedIndex == 0)
            {
                BootSetPanel.IsEnabled = false;
            }
            else
            {
                BootSetPanel.IsEnabled = true;
            }
            // The flow index is stored per speaker configuration and is restored by
            // SpeakerConf_SelectionChanged.
            AudioConfigs[SpeakerConfSelector.SelectedIndex].BootFlow = BootFlowSelector.SelectedIndex;
        }

        #endregion
        //************************************************************
        #region USB Info
        
        private void USBSetButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog edits a copy, so cancelling leaves USBInfo unchanged. Only a true dialog
            // result copies the edits back.
            USBDeviceInfo Info = new USBDeviceInfo(SPEAKER_CONFIGURATION_COUNT);
            USBDeviceInfo.Copy(ref this.USBInfo, ref Info);

            USBSettings USBSettingsDialog = new USBSettings(Info);
            if (USBSettingsDialog.ShowDialog() == true)
            {
                USBDeviceInfo.Copy(ref Info, ref this.USBInfo);
            }
        }

        #endregion
        //************************************************************
        #region HW Connected/Removed
        
        // Active block appearance
        public void HWConnectedEventHandler(ref byte[] USBPacket)
        {
            // Only a packet whose byte 3 equals this block's core ID switches it to the connected
            // look.
            if (USBPacket[3] == Reflex_ID)
            {
                Ishwconnected = true;
                BlockName.Background = Brushes.LightGreen;
                // Firmware text is built from bytes 4 and 5 followed by a 16-bit number from bytes
                // 6 (high) and 7 (low). For example, bytes 1, 2, 0x01, 0x02 give "1.2.258".
                string FirmwareVersion = "" + USBPacket[4] + "." + USBPacket[5] + "." + ((USBPacket[6] << 8) | USBPacket[7]);
                Firmware.Text = FirmwareWord + FirmwareVersion;
                if (USBPacket[11] == 1)
                {
                    // The memory status is appended to the current MemorySize text, which
                    // HWRemovedEventHandler resets to the memory label.
                    MemorySize.Text += MemoryDetected;
                }
                else
                {
                    MemorySize.Text += MemoryNotDetected;
                }
            }
        }
        
        // Inactive block appearance
        public void HWRemovedEventHandler()
        {
            // Returns the block to the disconnected look that the constructor also sets, with the
            // name in orange and the firmware and memory labels without values.
            Ishwconnected = false;
            BlockName.Background = Brushes.Orange;
            Firmware.Text = FirmwareWord;
            MemorySize.Text = MemoryChip;
        }

        #endregion
        //************************************************************
        #region IDisposable interface

        protected override void Dispose(bool disposing)
        {
            // Anchor handlers are detached, and the base class is called, only when disposing is
            // true.
            if (disposing)
            {
                // Disconnect anchors
                foreach (List<GPIO> Group in GPIOLines)
                {
                    foreach (GPIO Line in Group)
                    {
                        Line.ConnectionPoint.AnchorConnection -= ConnectionPoint_LeftButtonDown;
                    }
                }

                base.Dispose(disposing);
            }
        }

        #endregion

        private void SpeakerConf_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Restores the controls from the newly chosen configuration. The boot file state is
            // refreshed only when a DSP is selected, because DSPList is indexed by that selection.
            BootCheckBox.IsChecked = AudioConfigs[SpeakerConfSelector.SelectedIndex].IsBootActive;
            BootFlowSelector.SelectedIndex = AudioConfigs[SpeakerConfSelector.SelectedIndex].BootFlow;
            if (DSPSelectorList.Names.Count != 0 && DSPSelector.SelectedIndex != -1)
            {
                BootFileSelector.IsDataSet = AudioConfigs[SpeakerConfSelector.SelectedIndex].DSPList[DSPSelector.SelectedIndex].IsBootDataSet;
            }
        }

        private void DSPSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Applies the selected DSP's file filter and shows whether the current configuration
            // already holds boot data for it.
            if (DSPSelectorList.Names.Count != 0 && DSPSelector.SelectedIndex != -1)
            {
                BootFileSelector.Filter = DSPSelectorList.FileFilters[DSPSelector.SelectedIndex];
                BootFileSelector.IsDataSet = AudioConfigs[SpeakerConfSelector.SelectedIndex].DSPList[DSPSelector.SelectedIndex].IsBootDataSet;
            }
        }
    }

    /// <summary>
    /// Boot settings for one speaker configuration. DSPList holds one entry per DSP block, in
    /// DSPSelectorList order, as kept by UpdateDSPBlockList.
    /// </summary>
    public class SpeakerConf
    {
        public bool IsBootActive { get; set; }
        public int BootFlow { get; set; }

        public List<SpeakerDSP> DSPList { get; set; } = new List<SpeakerDSP>();
    }

    public class SpeakerDSP
    {
        /// <summary>
        /// True once a boot file has been parsed into BootSequence, meaning the list is non-empty.
        /// </summary>
        public bool IsBootDataSet
        {
            get
            {
                if (BootSequence.Count != 0)
                {
                    return true;
                }
                return false;
            }
        }

        public List<DataTransfer> BootSequence { get; set; } = new List<DataTransfer>();
    }

    public class StudioFile
    {
        internal static readonly string ValueStartSign = "[";
        internal static readonly string ValueEndSign = "]";
        internal static readonly string RegionBegin = "#Begin ";
        internal static readonly string RegionEnd = "#End ";
        internal static readonly string FileDescription = "FileDescription";
        internal static readonly string FileVersion = "Version";

        internal static readonly string ValueSplitter = ";";

        /// <summary>
        /// Wraps a value in square brackets, so "a;b" becomes "[a;b]".
        /// </summary>
        public static string ConvertValueToFileField(string Input)
        {
            return ValueStartSign + Input + ValueEndSign;
        }

        /// <summary>
        /// Reverses ConvertValueToFileField by dropping the first and last characters and splitting
        /// on ';', so "[a;b]" gives ["a", "b"]. The input needs at least two characters, or Remove
        /// throws.
        /// </summary>
        public static string[] ConvertFileFieldToValues(string Input)
        {
            Input = Input.Remove(0, 1);
            Input = Input.Remove(Input.Length - 1, 1);

            return Input.Split(ValueSplitter[0]);
        }
    }

    public class USBDeviceInfo
    {
        public string VID { get; set; }
        public string PID { get; set; }
        public string Manufacturer { get; set; }
        public string[] DeviceNames { get; set; }


        public USBDeviceInfo(int ConfigCount)
        {
            // DeviceNames gets one slot per speaker configuration, and Copy relies on the
            // destination having at least as many slots as the source.
            DeviceNames = new string[ConfigCount];
        }

        /// <summary>
        /// Copies the values and each DeviceNames element into Dest's existing array, so the two
        /// objects share no array. Dest must not be null, and its DeviceNames must be at least as
        /// long as Source's.
        /// </summary>
        public static void Copy(ref USBDeviceInfo Source, ref USBDeviceInfo Dest)
        {
            Dest.VID = Source.VID;
            Dest.PID = Source.PID;
            Dest.Manufacturer = Source.Manufacturer;
            for (int DeviceNameIndex = 0; DeviceNameIndex < Source.DeviceNames.Length; DeviceNameIndex++)
            {
                Dest.DeviceNames[DeviceNameIndex] = Source.DeviceNames[DeviceNameIndex];
            }
        }
    }
}
