/*
 * Loads and saves a schema of blocks and connections as a line-based text file. Save writes a
 * header region holding the software version, then one region per element: a begin line carrying
 * the element type, a description line, zero or more component lines, and an end line. Open skips
 * to the end of the header and gathers each begin-to-end run of lines. It passes each run to
 * ConvertFileRegionToSchemaElement, which picks a per-type parser from the UI type in the
 * description line. Writer and reader share the index constants at the bottom for field positions,
 * and StudioFile encodes and splits the fields, so both directions must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace ChipStudio
{
    /// <summary>
    /// Each instance is bound to one file path fixed at construction, and Open and Save both use
    /// it, so saving writes back to the file that was opened.
    /// </summary>
    public class Project
    {
        public Project(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Appends one element per region to the caller's list in file order. It returns false on
        /// the first region that fails to convert, and elements added before that stay in the list.
        /// A file with no regions after the header returns true and adds nothing.
        /// </summary>
        public bool Open(ref List<ISchemaElement> Elements)
        {
            using (StreamReader reader = File.OpenText(Path))
            {
                // The first line is consumed here, so the loop below starts checking from the
                // header's opening line.
                string _CurrentFileLine = reader.ReadLine();

                // Scans forward until the header's end line. If that line never appears, this loop
                // uses up the whole file and no regions are read.
                while (reader.Peek() >= 0)
                {
                    if (_CurrentFileLine.IndexOf(StudioFile.RegionEnd + StudioFile.FileDescription) != -1)
                    {
                        break;
                    } // if (_CurrentFileLine.IndexOf(StudioFile.RegionEnd + StudioFile.FileDescription) != -1)

                    _CurrentFileLine = reader.ReadLine();
                } // while (reader.Peek() >= 0)

                while (reader.Peek() >= 0)
                {
                    // Lines that do not contain the begin marker, such as the header's version
                    // line or stray text, are read and dropped here.
                    _CurrentFileLine = reader.ReadLine();// separator containing region type

                    if (_CurrentFileLine.IndexOf(StudioFile.RegionBegin) != -1)
                    {
                        // Obtain full region, from start to end of region
                        List<string> _CurrentRegion = new List<string>();

                        // Collects lines up to and including the first one containing the end
                        // marker, so a region always has its begin line at index 0 and its end
                        // line last. If the file ends first, ReadLine returns null and IndexOf
                        // throws.
                        while (_CurrentFileLine.IndexOf(StudioFile.RegionEnd) == -1)
                        {
                            _CurrentRegion.Add(_CurrentFileLine);

                            _CurrentFileLine = reader.ReadLine();
                        } // while (_CurrentFileLine.IndexOf(StudioFile.RegionEnd) == -1)

                        // The end line is added as well, because the component parsers stop when
                        // they meet it rather than counting lines.
                        _CurrentRegion.Add(_CurrentFileLine);

                        // One unparsable region aborts the whole load instead of being skipped.
                        ISchemaElement _CurrentElement = ConvertFileRegionToSchemaElement(_CurrentRegion);
                        if (_CurrentElement == null)
                        {
                            return false;
                        }

                        Elements.Add(_CurrentElement);
                    } // if (_CurrentFileLine.IndexOf(StudioFile.RegionBegin) != -1)
                } // while (reader.Peek() >= 0)

                reader.Close();
            } // using (StreamReader reader = File.OpenText(Path))

            return true;
        }

        /// <summary>
        /// File.CreateText truncates an existing file, so the previous contents are lost even if
        /// writing fails partway. Each child of Schema is cast to ISchemaElement by the foreach,
        /// and a child that does not implement it throws InvalidCastException.
        /// </summary>
        public void Save(UIElementCollection Schema)
        {
            using (StreamWriter writer = File.CreateText(Path))
            {
                // at the beginning of the file, store software version
                writer.WriteLine(StudioFile.RegionBegin + StudioFile.FileDescription);
                // The version is stored but is not checked by Open, which only looks for the
                // header's end line.
                writer.WriteLine(StudioFile.FileVersion + StudioFile.ConvertValueToFileField(SoftwareVersion));
                writer.WriteLine(StudioFile.RegionEnd + StudioFile.FileDescription);

                foreach (ISchemaElement el in Schema)
                {
                    // Elements are written in the order of the collection's children, and Open
                    // appends them back in that same order.
                    List<string> lstFileRegion = this.ConvertSchemaElementToFileRegion(el);

                    foreach(string line in lstFileRegion)
                    {
                        writer.WriteLine(line);
                    } // foreach(string line in lstFileRegion)
                } // foreach (Block el in Schema)

                writer.Close();
            }
        }

        /// <summary>
        /// Brackets the body lines between begin and end lines that both carry the element type. A
        /// type that is neither connection nor block gets just the two marker lines.
        /// </summary>
        private List<string> ConvertSchemaElementToFileRegion(ISchemaElement Element)
        {
            List<string> FileRegion = new List<string>();
            FileRegion.Add(StudioFile.RegionBegin + Element.ElementType);

            // Element types are compared as exact strings here, but the reader finds them by
            // substring search on the header line.
            if(Element.ElementType == ElementType_Connection)
            {
                this.ConvertSchemaConnectionToFileRegion(Element as Connection, ref FileRegion);
            } // if (Element.ElementType == ElementType_Connection)
            else if(Element.ElementType == ElementType_Block)
            {
                this.ConvertSchemaBlockToFileRegion(Element as SchemaBlock, ref FileRegion);
            } // else if (Element.ElementType == ElementType_Block)

            FileRegion.Add(StudioFile.RegionEnd + Element.ElementType);
            return FileRegion;
        }

        /// <summary>
        /// Builds an element from one region, or returns null when a field fails to parse or the
        /// type is not recognised. Index 1 of the region is the description line. Its field 0 is
        /// the class name written by GetType().Name on save, and it must equal one of the
        /// TypeSchemaBlock resource strings to be rebuilt.
        /// </summary>
        private ISchemaElement ConvertFileRegionToSchemaElement(List<string> FileRegion)
        {
            ISchemaElement Element = null;

            // The block type is checked before the connection type, so a header that contains both
            // strings is treated as a block.
            if(FileRegion[RegionHeaderLineIndex].IndexOf(ElementType_Block) != -1)
            {
                // A description line with fewer than seven fields makes the indexing below throw
                // IndexOutOfRangeException rather than return null.
                String[] BlockParams = StudioFile.ConvertFileFieldToValues(FileRegion[BlockDescriptionLineIndex]);

                SchemaBlock.SchemaBlockTypes BlockType;
                // The block type field holds the enum name written by BlockType.ToString() in
                // ConvertSchemaBlockToFileRegion.
                bool IsValid = SchemaBlock.TryParse(BlockParams[BlockBlockTypeIndex], out BlockType);
                if (!IsValid)
                {
                    return Element;
                }

                double BlockX;
                // ToString on save and double.TryParse here both use the current culture. For
                // example, 12.5 only reads back when both run under cultures with the same decimal
                // separator.
                IsValid = double.TryParse(BlockParams[BlockPointXIndex], out BlockX);
                if (!IsValid)
                {
                    return Element;
                }

                double BlockY;
                IsValid = double.TryParse(BlockParams[BlockPointYIndex], out BlockY);
                if (!IsValid)
                {
                    return Element;
                }

                // Each branch sets the common description fields first and then runs the parser
                // for that class's component lines.
                if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_RDC2_0051)
                {
                    SchemaBlock_RDC2_0051Rev2 Block = new SchemaBlock_RDC2_0051Rev2(BlockParams[BlockModuleTypeIndex], BlockType);
                    Block.Title = BlockParams[BlockTitleIndex];
                    Block.SubTitle = BlockParams[BlockSubTitleIndex];
                    Block.UpperLeftPoint = new Point(BlockX, BlockY);

                    ISchemaElement NewBlock = Block;
                    // ConvertFileRegionToController returns the same object it is given, so
                    // NewBlock and Block still refer to one block.
                    NewBlock = this.ConvertFileRegionToController(FileRegion, ref NewBlock);

                    // The StartUpDelay line is found by substring search over the whole region,
                    // not by position. This works wherever it falls after the GPIO lines.
                    int StartupDelayIndex = -1;
                    for(int i = 0; i < FileRegion.Count; i++)
                    {
                        if(FileRegion[i].IndexOf(Project.StartUpDelayProperty) != -1)
                        {
                            StartupDelayIndex = i;
                            break;
                        } // if(FileRegion[i] == StudioFile.StartUpDelayProperty)
                    } // for(int i = 0; i < FileRegion.Count; i++)

                    // When no StartUpDelay line is present, SetStartDelayParams is not called.
                    if(StartupDelayIndex != -1)
                    {
                        String[] StartupDelayParams = StudioFile.ConvertFileFieldToValues(FileRegion[StartupDelayIndex]);
                        // bool.Parse and int.Parse throw FormatException on bad text instead of
                        // producing a null result like the TryParse checks above.
                        bool DelayActive = bool.Parse(StartupDelayParams[StartDelayActiveIndex]);
                        int DelayIndex = int.Parse(StartupDelayParams[StartDelayIndexIndex]);
                        Block.SetStartDelayParams(DelayActive, DelayIndex);
                    } // if (StartupDelayIndex != -1)

                    return NewBlock;
                } // if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_RDC2_0051)
                else if(BlockParams[UITypeIndex] == Project.TypeSchemaBlock_RDC2_0032)
                {
                    // Goes through the same steps as the branch above.
                    SchemaBlock_RDC2_0051Rev2 Block = new SchemaBlock_RDC2_0051Rev2(BlockParams[BlockModuleTypeIndex], BlockType);
                    Block.Title = BlockParams[BlockTitleIndex];
                    Block.SubTitle = BlockParams[BlockSubTitleIndex];
                    Block.UpperLeftPoint = new Point(BlockX, BlockY);

                    ISchemaElement NewBlock = Block;
                    NewBlock = this.ConvertFileRegionToController(FileRegion, ref NewBlock);

                    int StartupDelayIndex = -1;
                    for(int i = 0; i < FileRegion.Count; i++)
                    {
                        if(FileRegion[i].IndexOf(Project.StartUpDelayProperty) != -1)
                        {
                            StartupDelayIndex = i;
                            break;
                        } // if(FileRegion[i] == StudioFile.StartUpDelayProperty)
                    } // for(int i = 0; i < FileRegion.Count; i++)

                    if(StartupDelayIndex != -1)
                    {
                        String[] StartupDelayParams = StudioFile.ConvertFileFieldToValues(FileRegion[StartupDelayIndex]);
                        bool DelayActive = bool.Parse(StartupDelayParams[StartDelayActiveIndex]);
                        int DelayIndex = int.Parse(StartupDelayParams[StartDelayIndexIndex]);
                        Block.SetStartDelayParams(DelayActive, DelayIndex);
                    } // if (StartupDelayIndex != -1)

                    return NewBlock;
                } // else if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_RDC2_0032)
                else if(BlockParams[UITypeIndex] == Project.TypeSchemaBlock_REFLEX)
                {
                    SchemaBlock_Reflex Block = new SchemaBlock_Reflex(BlockParams[BlockModuleTypeIndex], BlockType);
                    Block.Title = BlockParams[BlockTitleIndex];
                    Block.SubTitle = BlockParams[BlockSubTitleIndex];
                    Block.UpperLeftPoint = new Point(BlockX, BlockY);
                    
                    ISchemaElement NewBlock = Block;
                    // GPIO lines are read first and the GPIO loop stops at the USB line, because
                    // its first field is a tag rather than an integer. The result of this call is
                    // overwritten by the next one, but both return the same Block object.
                    NewBlock = this.ConvertFileRegionToController(FileRegion, ref NewBlock);
                    // Scans every component line again and acts only on the one tagged as USB
                    // info.
                    NewBlock = this.ConvertFileRegionToSoundCard(FileRegion, ref Block);

                    return NewBlock;
                } // else if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_REFLEX)
                else if(BlockParams[UITypeIndex] == Project.TypeSchemaBlock_DSP)
                {
                    SchemaBlock_DSP Block = new SchemaBlock_DSP(BlockParams[BlockModuleTypeIndex], BlockType);
                    Block.Title = BlockParams[BlockTitleIndex];
                    Block.SubTitle = BlockParams[BlockSubTitleIndex];
                    Block.UpperLeftPoint = new Point(BlockX, BlockY);

                    // Returns null if any DSP component line fails, otherwise the same Block.
                    return this.ConvertFileRegionToDSP(FileRegion, ref Block);
                } // else if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_DSP)
                else if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_Control)
                {
                    SchemaBlock_Control Block = new SchemaBlock_Control(BlockParams[BlockModuleTypeIndex], BlockType);
                    Block.Title = BlockParams[BlockTitleIndex];
                    Block.SubTitle = BlockParams[BlockSubTitleIndex];
                    Block.UpperLeftPoint = new Point(BlockX, BlockY);

                    // Only the description line is used. Any component lines in a control block
                    // region are not read.
                    return Block;
                } // else if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_Control)
                else if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_DSPCell)
                {
                    SchemaBlock_DSPCell Block = new SchemaBlock_DSPCell(BlockParams[BlockModuleTypeIndex], BlockType);
                    Block.Title = BlockParams[BlockTitleIndex];
                    Block.SubTitle = BlockParams[BlockSubTitleIndex];
                    Block.UpperLeftPoint = new Point(BlockX, BlockY);

                    return this.ConvertFileRegionToDSPCell(FileRegion, ref Block);
                } // else if (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_DSPCell)
                else if(BlockParams[UITypeIndex] == Project.TypeSchemaBlock_LED)
                {
                    SchemaBlock_LED Block = new SchemaBlock_LED(BlockParams[BlockModuleTypeIndex], BlockType);
                    Block.Title = BlockParams[BlockTitleIndex];
                    Block.SubTitle = BlockParams[BlockSubTitleIndex];
                    Block.UpperLeftPoint = new Point(BlockX, BlockY);

                    return this.ConvertFileRegionToLED(FileRegion, ref Block);
                }
            }
            else if(FileRegion[RegionHeaderLineIndex].IndexOf(ElementType_Connection) != -1)
            {
                Connection NewConnection = new Connection();

                for (int i = BlockDescriptionLineIndex; i < (BlockDescriptionLineIndex + 2); i ++)
                {
                    // the nodes params are converted from file to the params
                    String[] NodeParams = StudioFile.ConvertFileFieldToValues(FileRegion[i]);

                    int Number;
                    // A failure in either node discards the partly built connection by returning
                    // null.
                    bool IsValid = int.TryParse(NodeParams[NodeAnchorNumberIndex], out Number);
                    if (!IsValid)
                    {
                        return null;
                    }

                    Anchor.Anchors AnchorType;
                    IsValid = Anchor.TryParse(NodeParams[NodeAnchorTypeIndex], out AnchorType);
                    if (!IsValid)
                    {
                        return null;
                    }

                    double PointX;
                    IsValid = double.TryParse(NodeParams[NodeAnchorXIndex], out PointX);
                    if (!IsValid)
                    {
                        return null;
                    }

                    double PointY;
                    IsValid = double.TryParse(NodeParams[NodeAnchorYIndex], out PointY);
                    if (!IsValid)
                    {
                        return null;
                    }

                    // Field order in the node line is name, anchor number, anchor type, X, Y,
                    // matching ConvertSchemaConnectionToFileRegion.
                    ConnectionNode Node = new ConnectionNode(NodeParams[NodeNameIndex], Number,
                        new LinePoint(){X = PointX, Y = PointY}, AnchorType);
                    NewConnection.AddNode(Node);
                } // for (int i = 1; i < (1 + 2); i++)

                return NewConnection;
            } // else if(FileRegion[RegionHeaderLineIndex] == StudioFile.ElementType_Connection)

            // Reached when the header matches neither type, or when the UI type matches no known
            // block class. The null makes Open return false.
            return Element;
        }

        private ISchemaElement ConvertFileRegionToController(List<string> FileRegion, ref ISchemaElement Block)
        {
            List<int> GPIOs = new List<int>();

            // Open always includes the end line in a region, which bounds this loop.
            for(int i = BlockFirstComponentLineIndex; FileRegion[i].IndexOf(StudioFile.RegionEnd) == -1; i++)
            {
                String[] PinProperty = StudioFile.ConvertFileFieldToValues(FileRegion[i]);
                int PinValue;
                bool IsValid = int.TryParse(PinProperty[0], out PinValue);
                if(!IsValid)
                {
                    break;
                } // if(!IsValid)

                GPIOs.Add(PinValue);
            } // for(int i = 2; StudioFile.RegionEnd != FileRegion[i]; i++)

            (Block as SchemaBlock).SetGPIOFunctions(GPIOs);

            return Block;
        }

        /// <summary>
        /// Every component line must start with one of four tags, and an unknown tag or any parse
        /// failure returns null. A parameter line attaches to the most recently read cell, so it
        /// must follow its cell line. Save writes each cell line directly followed by its parameter
        /// lines.
        /// </summary>
        private ISchemaElement ConvertFileRegionToDSP(List<string> FileRegion, ref SchemaBlock_DSP Block)
        {
            List<DataTransfer> Transfers = new List<DataTransfer>();
            List<DSPCell> Cells = new List<DSPCell>();

            for (int i = BlockFirstComponentLineIndex; FileRegion[i].IndexOf(StudioFile.RegionEnd) == -1; i++)
            {
                String[] DSPParams = StudioFile.ConvertFileFieldToValues(FileRegion[i]);

                if(DSPParams[DSPPropertyTypeIndex] == Project.DSPPropertyTransfer)
                {
                    DataTransfer Transfer = this.GetDSPTransferFromString(DSPParams);
                    if(Transfer == null)
                    {
                        return null;
                    }

                    Transfers.Add(Transfer);
                } // if(DSPParams[DSPPropertyTypeIndex] == Project.DSPPropertyTransfer)
                else if(DSPParams[DSPPropertyTypeIndex] == Project.DSPPropertyCell)
                {
                    DSPCell Cell = this.GetDSPCellFromString(DSPParams);
                    if (Cell == null)
                    {
                        return null;
                    }

                    Cells.Add(Cell);
                } // else if(DSPParams[DSPPropertyTypeIndex] == Project.DSPPropertyCell)
                else if (DSPParams[DSPPropertyTypeIndex] == Project.DSPPropertyParameter)
                {
                    DSPCellParameter NewParam = this.GetDSPCellParamFromString(DSPParams);
                    // A parameter line that appears before any cell line cannot be attached and
                    // fails the load.
                    if ((NewParam == null) || (Cells.Count == 0))
                    {
                        return null;
                    }

                    Cells[Cells.Count - 1].Parameters.Add(NewParam);
                } // else if (DSPParams[DSPPropertyTypeIndex] == Project.DSPPropertyCell)
                else if(DSPParams[DSPPropertyTypeIndex] == Project.DSPPropertyAddress)
                {
                    byte NewBusAddress = 0;
                    // byte.TryParse accepts only 0 to 255, so a larger bus address fails the whole
                    // block.
                    bool IsValid = byte.TryParse(DSPParams[AddressBusAddressIndex], out NewBusAddress);
                    if (!IsValid)
                    {
                        return null;
                    }

                    Block.SetBusAddress(NewBusAddress);
                } // else if(DSPParams[DSPPropertyTypeIndex] == Project.DSPPropertyBusAddress)
                else
                {
                    return null; // properties of unknown type
                }
            } // for (int i = 2; FileRegion[i].IndexOf(StudioFile.RegionEnd) == -1; i++)

            // Transfers and cells are handed over only after every line has parsed. An earlier
            // failure returns null before SetParameters is called.
            Block.SetParameters(Transfers, Cells);
            return Block;
        }

        /// <summary>
        /// Reads register data, enable data and path lines. Lines whose name field matches none of
        /// the three are skipped without failing. A region with no component lines leaves the block
        /// as constructed.
        /// </summary>
        private ISchemaElement ConvertFileRegionToDSPCell(List<string> FileRegion, ref SchemaBlock_DSPCell Block)
        {
            if(FileRegion[BlockFirstComponentLineIndex].IndexOf(StudioFile.RegionEnd) == -1)
            {
                for(int i = BlockFirstComponentLineIndex; FileRegion[i].IndexOf(StudioFile.RegionEnd) == -1; i++)
                {
                    String[] Property = StudioFile.ConvertFileFieldToValues(FileRegion[i]);

                    if((Property[CellPropertyNameIndex] == Project.DSPCellPropertyRegData) ||
                        (Property[CellPropertyNameIndex] == Project.DSPCellPropertyEnData))
                    {
                        List<byte> Data = new List<byte>();

                        // Every field after the name must be a byte. For example, fields RegData,
                        // 16, 0, 255 give [16, 0, 255], while a value of 256 makes the whole cell
                        // return null.
                        for(int j = 1; j < Property.Length; j++)
                        {
                            byte NumData;
                            bool IsValid = byte.TryParse(Property[j], out NumData);
                            if(!IsValid)
                            {
                                return null;
                            }

                            Data.Add(NumData);
                        } // for(int j = 1; j < Property.Length; j++)

                        if(Property[CellPropertyNameIndex] == Project.DSPCellPropertyRegData)
                        {
                            Block.SetData(Data);
                        } // if(Property[CellPropertyNameIndex] == Project.DSPCellPropertyRegData)
                        else if (Property[CellPropertyNameIndex] == Project.DSPCellPropertyEnData)
                        {
                            Block.SetEnData(Data);
                        } // else if (Property[CellPropertyNameIndex] == Project.DSPCellPropertyEnData)
                    } // if((Property[0] == Project.DSPCellPropertyRegData) || (Property[0] == Project.DSPCellPropertyEnData))
                    else if(Property[CellPropertyNameIndex] == Project.DSPCellPropertyPaths)
                    {
                        // The array has a fixed size. A Paths line with fewer values leaves the
                        // remaining entries at zero, and one with more values throws
                        // IndexOutOfRangeException at Paths[j - 1].
                        int[] Paths = new int[Project.RDC2_0050_CELL_PATHS_COUNT];

                        for(int j = 1; j < Property.Length; j++)
                        {
                            bool IsValid = int.TryParse(Property[j], out Paths[j - 1]);
                            if (!IsValid)
                            {
                                return null;
                            }
                        } // for(int j = 1; j < Property.Length; j++)

                        Block.SetPaths(Paths);
                    } // else if(Property[0] == Project.DSPCellPropertyPaths)
                } // for(int i = 2; FileRegion[i].IndexOf(StudioFile.RegionEnd) == -1; i++)
            } // if(FileRegion[2].IndexOf(StudioFile.RegionEnd) == -1)

            return Block;
        }

        /// <summary>
        /// Reads a single line at index 2. Field 0 is the default event block index and the rest
        /// are LED bytes, as written by the LED branch of ConvertSchemaBlockToFileRegion. For
        /// example, fields 2, 10, 20 give index 2 and data [10, 20].
        /// </summary>
        private ISchemaElement ConvertFileRegionToLED(List<string> FileRegion, ref SchemaBlock_LED Block)
        {
            String[] Params = StudioFile.ConvertFileFieldToValues(FileRegion[BlockFirstComponentLineIndex]);
            List<byte> LEDData = new List<byte>();
            int DefaultEventBlockIndex;

            for(int j = 1; j < Params.Length; j++)
            {
                byte NumData;
                bool IsValid = byte.TryParse(Params[j], out NumData);
                if(!IsValid)
                {
                    return null;
                }

                LEDData.Add(NumData);
            } // for(int j = 1; j < Params.Length; j++)

            // The data bytes are parsed before the index, and both must succeed before the block
            // is changed.
            bool IsDefaultEventBlockIndexValid = int.TryParse(Params[0], out DefaultEventBlockIndex);
            if(!IsDefaultEventBlockIndexValid)
            {
                return null;
            }

            Block.DefaultEventBlockIndex = DefaultEventBlockIndex;
            Block.SetData(ref LEDData);

            return Block;
        }

        /// <summary>
        /// Fills USB info from a line tagged USBInfo. Its fields are the tag, VID, PID and
        /// manufacturer, then SPEAKER_CONFIGURATION_COUNT device names starting at index 4. Other
        /// lines, including the GPIO lines, are passed over.
        /// </summary>
        private ISchemaElement ConvertFileRegionToSoundCard(List<string> FileRegion, ref SchemaBlock_Reflex Block)
        {
            for (int i = BlockFirstComponentLineIndex; FileRegion[i].IndexOf(StudioFile.RegionEnd) == -1; i++)
            {
                String[] Property = StudioFile.ConvertFileFieldToValues(FileRegion[i]);

                if(Property[SoundPropertyIndex] == Project.SoundUSBProperty)
                {
                    USBDeviceInfo USBInfo = new USBDeviceInfo(SchemaBlock_Reflex.SPEAKER_CONFIGURATION_COUNT);

                    USBInfo.VID = Property[USBVIDIndex];
                    USBInfo.PID = Property[USBPIDIndex];
                    USBInfo.Manufacturer = Property[USBManufactIndex];

                    // The line must hold at least 4 + SPEAKER_CONFIGURATION_COUNT fields, or
                    // indexing throws.
                    for(int j = 0; j < SchemaBlock_Reflex.SPEAKER_CONFIGURATION_COUNT; j++)
                    {
                        USBInfo.DeviceNames[j] = Property[USBDevName1Index + j];
                    } // for(int j = 0; j < SchemaBlock_Reflex.SPEAKER_CONFIGURATION_COUNT; j++)

                    Block.SetUSBInfo(ref USBInfo);
                } // if(Property[0] == Project.USBInfoProperty)
            } // for (int i = 2; FileRegion[i].IndexOf(StudioFile.RegionEnd) == -1; i++)

            return Block;
        }

        /// <summary>
        /// Parses one transfer line laid out as tag, type, address, address increment, size, then
        /// data bytes. Address and size must fit a ushort and the increment a byte. For example,
        /// fields Transfer, Write, 100, 1, 2, 10, 20 give address 100, increment 1, size 2 and data
        /// {10, 20}. Any bad field returns null.
        /// </summary>
        private DataTransfer GetDSPTransferFromString(params string[] Input)
        {
            DataTransfer Transfer;

            ushort TransferAddress;
            bool IsValid = ushort.TryParse(Input[TransferAddressIndex], out TransferAddress);
            if(!IsValid)
            {
                return null;
            } // if(!IsValid)

            byte TransferAdrIncr;
            IsValid = byte.TryParse(Input[TransferAdrIncrIndex], out TransferAdrIncr);
            if(!IsValid)
            {
                return null;
            } // if(!IsValid)

            ushort TransferSize;
            IsValid = ushort.TryParse(Input[TransferSizeIndex], out TransferSize);
            if(!IsValid)
            {
                return null;
            } // if(!IsValid)

            DataTransfer.TransferTypes TransferType;
            IsValid = DataTransfer.TryParse(Input[TransferTypeIndex], out TransferType);
            if(!IsValid)
            {
                return null;
            } // if(!IsValid)

            Transfer = new DataTransfer(TransferAddress, TransferSize, TransferAdrIncr, TransferType);

            // Only Write and Poll lines carry data, so a Read line stops after the size field.
            if((TransferType == DataTransfer.TransferTypes.Write) || (TransferType == DataTransfer.TransferTypes.Poll))
            {
                for (int i = 0; i < TransferSize; i++)
                {
                    byte NumData;
                    // A Write or Poll line with fewer than Size data fields throws
                    // IndexOutOfRangeException instead of returning null.
                    IsValid = byte.TryParse(Input[TransferDataStartIndex + i], out NumData);
                    if(!IsValid)
                    {
                        return null;
                    } // if(!IsValid)

                    Transfer.Data[i] = NumData;
                } // for (int i = 0; i < TransferSize; i++)
            } // if(Input[DSPPropertyTypeIndex] == Project.DSPPropertyTransfer)

            return Transfer;
        }

        /// <summary>
        /// Parses a cell line laid out as tag, title, DSP title, type, controllable flag and
        /// bypassable flag. The flags accept the "True" and "False" text written by bool.ToString
        /// on save. Parameters are attached later by ConvertFileRegionToDSP.
        /// </summary>
        private DSPCell GetDSPCellFromString(params string[] Input)
        {
            DSPCell Cell = new DSPCell(Input[CellTitleIndex]);
            Cell.DSPTitle = Input[CellDSPTitleIndex];

            bool BoolValue;
            bool IsValid = bool.TryParse(Input[CellIsControllableIndex], out BoolValue);
            if(!IsValid)
            {
                return null;
            }

            Cell.IsControllable = BoolValue;

            IsValid = bool.TryParse(Input[CellIsBypassableIndex], out BoolValue);
            if(!IsValid)
            {
                return null;
            }

            Cell.IsBypassable = BoolValue;

            DSPCell.DSPCellTypes Type;
            IsValid = DSPCell.TryParse(Input[CellTypeIndex], out Type);
            if(!IsValid)
            {
                return null;
            }

            Cell.Type = Type;

            return Cell;
        }

        /// <summary>
        /// Parses a parameter line laid out as tag, name, address, size, then size data bytes.
        /// Because size is a byte, a parameter holds at most 255 data bytes. For example, fields
        /// Parameter, Gain, 20, 2, 0, 128 give address 20 and Data {0, 128}.
        /// </summary>
        private DSPCellParameter GetDSPCellParamFromString(params string[] Input)
        {
            DSPCellParameter Parameter = new DSPCellParameter();
            Parameter.Name = Input[ParamNameIndex];

            ushort Address;
            bool IsValid = ushort.TryParse(Input[ParamAddressIndex], out Address);
            if(!IsValid)
            {
                return null;
            }

            Parameter.Address = Address;

            byte ParamSize;
            IsValid = byte.TryParse(Input[ParamSizeIndex], out ParamSize);
            if (!IsValid)
            {
                return null;
            }

            Parameter.Size = ParamSize;
            Parameter.Data = new byte[ParamSize];

            for(int i = 0; i < ParamSize; i++)
            {
                byte NumData;

                IsValid = byte.TryParse(Input[ParamDataIndex + i], out NumData);
                if(!IsValid)
                {
                    return null;
                }

                Parameter.Data[i] = NumData;
            } // for(int i = 0; i < Parameter.Size; i++)

            return Parameter;
        }

        /// <summary>
        /// Writes one five-field line per node, in the order Nodes yields them. The reader takes
        /// only the first two.
        /// </summary>
        private void ConvertSchemaConnectionToFileRegion(Connection SchConnect, ref List<string> FileRegion)
        {
            foreach (ConnectionNode iNode in SchConnect.Nodes)
            {
                // the params of all nodes are converted from the connection to a file format
                string[] NodeParams = new string[ConNodeParamsCount];
                NodeParams[NodeNameIndex] = iNode.BlockName;
                NodeParams[NodeAnchorNumberIndex] = iNode.AnchorNumber.ToString();
                NodeParams[NodeAnchorTypeIndex] = iNode.AnchorType.ToString();
                NodeParams[NodeAnchorXIndex] = iNode.AnchorPoint.X.ToString();
                NodeParams[NodeAnchorYIndex] = iNode.AnchorPoint.Y.ToString();

                FileRegion.Add(StudioFile.ConvertValueToFileField(string.Join(StudioFile.ValueSplitter, NodeParams)));
            } // foreach (ConnectionNode iNode in Nodes)
        }

        /// <summary>
        /// Writes the seven-field description line, then component lines chosen by BlockType.
        /// Controller blocks write GPIO lines plus a USB or startup-delay line. DSP_I2C blocks
        /// write transfers, cells with their parameters, and possibly a bus address. DSP cells
        /// write data and path lines, and LED blocks write one data line. Other block types write
        /// only the description line.
        /// </summary>
        private void ConvertSchemaBlockToFileRegion(SchemaBlock Block, ref List<string> FileRegion)
        {
            // block params
            string[] BlockParams = new string[BlockParamsCount];
            // The runtime class name is what ConvertFileRegionToSchemaElement compares against the
            // TypeSchemaBlock strings to pick a constructor.
            BlockParams[UITypeIndex] = Block.GetType().Name;
            BlockParams[BlockModuleTypeIndex] = Block.ModuleType;
            BlockParams[BlockTitleIndex] = Block.Title;
            BlockParams[BlockSubTitleIndex] = Block.SubTitle;
            BlockParams[BlockBlockTypeIndex] = Block.BlockType.ToString();
            BlockParams[BlockPointXIndex] = Block.UpperLeftPoint.X.ToString();
            BlockParams[BlockPointYIndex] = Block.UpperLeftPoint.Y.ToString();

            FileRegion.Add(StudioFile.ConvertValueToFileField(string.Join(StudioFile.ValueSplitter, BlockParams)));

            // serialized block parameters
            if(Block.BlockType == SchemaBlock.SchemaBlockTypes.Controller)
            {
                // Each GPIO function gets its own single-field line. ConvertFileRegionToController
                // reads them back until it meets the first non-integer line.
                List<int> GPIOFunctions = Block.GetGPIOFunctions();

                foreach (int iFunc in GPIOFunctions)
                {
                    FileRegion.Add(StudioFile.ConvertValueToFileField(iFunc.ToString()));
                } // foreach (int iFunc in GPIOFunctions)

                // The extra controller line is chosen by the class name held in BlockParams. The
                // array is only replaced inside this branch, after the check.
                if(BlockParams[UITypeIndex] == Project.TypeSchemaBlock_REFLEX)
                {
                    SchemaBlock_Reflex ReflexBlock = Block as SchemaBlock_Reflex;
                    USBDeviceInfo USBInfo = new USBDeviceInfo(SchemaBlock_Reflex.SPEAKER_CONFIGURATION_COUNT);
                    ReflexBlock.GetUSBInfo(out USBInfo);

                    // A fresh array is used because the USB line has its own layout and must not
                    // carry description fields.
                    BlockParams = new string[USBParamsCount];
                    BlockParams[SoundPropertyIndex] = Project.SoundUSBProperty;
                    BlockParams[USBVIDIndex] = USBInfo.VID;
                    BlockParams[USBPIDIndex] = USBInfo.PID;
                    BlockParams[USBManufactIndex] = USBInfo.Manufacturer;

                    for(int i = 0; i < SchemaBlock_Reflex.SPEAKER_CONFIGURATION_COUNT; i++)
                    {
                        BlockParams[USBDevName1Index + i] = USBInfo.DeviceNames[i];
                    } // for(int i = 0; i < SchemaBlock_Reflex.SPEAKER_CONFIGURATION_COUNT; i++)

                    FileRegion.Add(StudioFile.ConvertValueToFileField(string.Join(StudioFile.ValueSplitter, BlockParams)));
                } // if(BlockParams[UITypeIndex] == Project.TypeSchemaBlock_REFLEX)
                else if((BlockParams[UITypeIndex] == Project.TypeSchemaBlock_RDC2_0051) ||
                         (BlockParams[UITypeIndex] == Project.TypeSchemaBlock_RDC2_0032))
                {
                    bool StartupDelayActive;
                    int DelayIndex;

                    (Block as ISchemaController).GetStartDelayParams(out StartupDelayActive, out DelayIndex);

                    // The reader finds this line by searching for the StartUpDelay text, so its
                    // position among the component lines does not matter.
                    string[] StartDelayParams = new string[StartDelayParamsCount];
                    StartDelayParams[PropertyTypeIndex] = Project.StartUpDelayProperty;
                    StartDelayParams[StartDelayActiveIndex] = StartupDelayActive.ToString();
                    StartDelayParams[StartDelayIndexIndex] = DelayIndex.ToString();

                    FileRegion.Add(StudioFile.ConvertValueToFileField(
                        string.Join(StudioFile.ValueSplitter, StartDelayParams)));
                } // else if((BlockParams[UITypeIndex] == Project.TypeSchemaBlock_RDC2_0051) || ...)
            } // if(Block.BlockType == SchemaBlock.SchemaBlockTypes.Controller)
            else if(Block.BlockType == SchemaBlock.SchemaBlockTypes.DSP_I2C)
            {
                List<DataTransfer> Transfers;
                List<DSPCell> Cells;
                (Block as SchemaBlock_DSP).GetParameters(out Transfers, out Cells);

                // All transfers are written before any cell, but the reader accepts these lines in
                // any order.
                foreach(DataTransfer newTransfer in Transfers)
                {
                    // The array grows by Size only for Write and Poll, which matches what
                    // GetDSPTransferFromString expects to read. For example, a Write of size 4
                    // gives 5 + 4 = 9 fields.
                    int DataCount = TransferParamsCount;
                    if ((newTransfer.Type == DataTransfer.TransferTypes.Write) ||
                        (newTransfer.Type == DataTransfer.TransferTypes.Poll))
                    {
                        DataCount += newTransfer.Size;
                    }

                    string[] TransferParams = new string[DataCount];
                    TransferParams[DSPPropertyTypeIndex] = Project.DSPPropertyTransfer;
                    TransferParams[TransferTypeIndex] = newTransfer.Type.ToString();
                    TransferParams[TransferAddressIndex] = newTransfer.Address.ToString();
                    TransferParams[TransferAdrIncrIndex] = newTransfer.AddressIncrement.ToString();
                    TransferParams[TransferSizeIndex] = newTransfer.Size.ToString();

                    if ((newTransfer.Type == DataTransfer.TransferTypes.Write) ||
                        (newTransfer.Type == DataTransfer.TransferTypes.Poll))
                    {
                        for (int i = 0; i < newTransfer.Size; i++)
                        {
                            TransferParams[TransferDataStartIndex + i] = newTransfer.Data[i].ToString();
                        } // for (int i = 0; i < newTransfer.Size; i++)
                    } // if(newTransfer.Type == DataTransfer.TransferTypes.Write)

                    FileRegion.Add(StudioFile.ConvertValueToFileField(string.Join(StudioFile.ValueSplitter, TransferParams)));
                } // foreach(DataTransfer newTransfer in Transfers)

                // Each cell line is directly followed by its own parameter lines. This is the
                // order ConvertFileRegionToDSP needs in order to attach parameters to the right
                // cell.
                foreach(DSPCell newCell in Cells)
                {
                    string[] CellParams = new string[CellParamsCount];
                    CellParams[DSPPropertyTypeIndex] = Project.DSPPropertyCell;
                    CellParams[CellTitleIndex] = newCell.Title;
                    CellParams[CellDSPTitleIndex] = newCell.DSPTitle;
                    CellParams[CellTypeIndex] = newCell.Type.ToString();
                    CellParams[CellIsControllableIndex] = newCell.IsControllable.ToString();
                    CellParams[CellIsBypassableIndex] = newCell.IsBypassable.ToString();

                    FileRegion.Add(StudioFile.ConvertValueToFileField(
                        string.Join(StudioFile.ValueSplitter, CellParams)));

                    foreach(DSPCellParameter newParam in newCell.Parameters)
                    {
                        // The array holds four fixed fields plus one per data byte, so a parameter
                        // of size 3 gives 7 fields.
                        string[] ParameterParams = new string[ParamParamsCount + newParam.Size];
                        ParameterParams[DSPPropertyTypeIndex] = Project.DSPPropertyParameter;
                        ParameterParams[ParamNameIndex] = newParam.Name;
                        ParameterParams[ParamAddressIndex] = newParam.Address.ToString();
                        ParameterParams[ParamSizeIndex] = newParam.Size.ToString();

                        for (int i = 0; i < newParam.Size; i++)
                        {
                            ParameterParams[ParamDataIndex + i] = newParam.Data[i].ToString();
                        } // for (int i = 0; i < Data.Size; i++)

                        FileRegion.Add(StudioFile.ConvertValueToFileField(
                            string.Join(StudioFile.ValueSplitter, ParameterParams)));
                    } // foreach(DSPCellParameter newParam in newCell.Parameters)
                } // foreach(DSPCell newCell in Cells)


                // The bus address line is written only when ModuleType contains one of these three
                // module strings. For other DSP blocks nothing is stored, and on load
                // SetBusAddress is not called.
                if (((Block as SchemaBlock_DSP).ModuleType.IndexOf(Project.RDC2_0059_Module) != -1) ||
                     ((Block as SchemaBlock_DSP).ModuleType.IndexOf(Project.PCM5142_Module) != -1) ||
                     ((Block as SchemaBlock_DSP).ModuleType.IndexOf(Project.PCM5242_Module) != -1))
                {
                    string[] BusAddressParams = new string[AddressParamsCount];
                    BusAddressParams[PropertyTypeIndex] = Project.DSPPropertyAddress;
                    BusAddressParams[AddressBusAddressIndex] = (Block as SchemaBlock_DSP).BusAddress.ToString();

                    FileRegion.Add(StudioFile.ConvertValueToFileField(
                        string.Join(StudioFile.ValueSplitter, BusAddressParams)));
                } // if(Block.ModuleType == Project.RDC2_0059_Module)
            } // else if(Block.BlockType == SchemaBlock.SchemaBlockTypes.DSP_I2C)
            else if((Block.BlockType == SchemaBlock.SchemaBlockTypes.DSPCellAnalog) ||
                     (Block.BlockType == SchemaBlock.SchemaBlockTypes.DSPCellDiscrete))
            {
                // Data[0] holds register data and Data[1] holds enable data, matching the tag
                // chosen from TypeData by the same index.
                SchemaBlock_DSPCell CellBlock = Block as SchemaBlock_DSPCell;

                List<byte>[] Data = new List<byte>[2];
                for(int i = 0; i < 2; i++)
                {
                    Data[i] = new List<byte>();
                } // for(int i = 0; i < 2; i++)

                CellBlock.GetData(out Data[0]);
                CellBlock.GetEnData(out Data[1]);

                for(int j = 0; j < 2; j++)
                {
                    // An empty list writes no line, so on load the matching SetData or SetEnData
                    // call is skipped.
                    if(Data[j].Count != 0)
                    {
                        string[] TypeData = new string[2] {Project.DSPCellPropertyRegData, Project.DSPCellPropertyEnData};
                        // One name field plus the bytes, so three register bytes give four fields:
                        // RegData followed by the three values.
                        string[] CellParams = new string[Data[j].Count + 1];
                        CellParams[CellPropertyNameIndex] = TypeData[j];

                        for (int i = 0; i < Data[j].Count; i++)
                        {
                            CellParams[CellPropertyDataIndex + i] = Data[j][i].ToString();
                        } // for (int i = 0; i < Data.Size; i++)

                        FileRegion.Add(StudioFile.ConvertValueToFileField(
                            string.Join(StudioFile.ValueSplitter, CellParams)));
                    } // if(Data[j].Count != 0)
                } // for(int j = 0; j < 2; j++)

                // The check is a substring search on SubTitle, not on ModuleType. The reader
                // applies a Paths line whenever one is present.
                if(CellBlock.SubTitle.IndexOf(Project.RDC2_0050_Module) != -1)
                {
                    int[] Paths = new int[Project.RDC2_0050_CELL_PATHS_COUNT];
                    CellBlock.GetPaths(out Paths);

                    // One name field plus exactly RDC2_0050_CELL_PATHS_COUNT values, which is the
                    // size ConvertFileRegionToDSPCell allocates when reading.
                    string[] CellPathParams = new string[1 + Project.RDC2_0050_CELL_PATHS_COUNT];
                    CellPathParams[CellPropertyNameIndex] = Project.DSPCellPropertyPaths;

                    for(int i = 0; i < Project.RDC2_0050_CELL_PATHS_COUNT; i++)
                    {
                        CellPathParams[CellPropertyDataIndex + i] = Paths[i].ToString();
                    } // for(int i = 0; i < RDC2_0050_CELL_PATHS_COUNT; i++)

                    FileRegion.Add(StudioFile.ConvertValueToFileField(
                        string.Join(StudioFile.ValueSplitter, CellPathParams)));
                } // if(CellBlock.SubTitle == Project.RDC2_0050_Module)
            } // else if((Block.BlockType == SchemaBlock.SchemaBlockTypes.DSPCellAnalog) || ...)
            else if(Block.BlockType == SchemaBlock.SchemaBlockTypes.LED)
            {
                SchemaBlock_LED LEDBlock = Block as SchemaBlock_LED;
                List<byte> LEDData = new List<byte>();

                LEDBlock.GetData(ref LEDData);

                // The layout is the default event block index in field 0, then the LED bytes from
                // LEDDataIndex onward.
                string[] LEDParams = new string[1 + LEDData.Count];

                LEDParams[0] = LEDBlock.DefaultEventBlockIndex.ToString();
                for(int i = 0; i < LEDData.Count; i++)
                {
                    LEDParams[LEDDataIndex + i] = LEDData[i].ToString();
                } // for(int i = 0; i < Data.Size; i++)

                FileRegion.Add(StudioFile.ConvertValueToFileField(
                    string.Join(StudioFile.ValueSplitter, LEDParams)));
            } // else if(Block.BlockType == SchemaBlock.SchemaBlockTypes.LED)
        }

        /// <summary>
        /// A get-only auto-property, so it can be set only in the constructor and stays fixed for
        /// the life of the instance.
        /// </summary>
        public string Path
        {
            get;
        }

        /// <summary>
        /// These statics are read from the WPF application resources when the class is first used.
        /// This needs a running Application, and FindResource throws if a key is missing.
        /// </summary>
        private static readonly string SoftwareVersion =
                    (string)Application.Current.FindResource("SoftwareVersion");

        private static readonly string ElementType_Connection =
            (string)Application.Current.FindResource("ElementTypeConnection");
        private static readonly string ElementType_Block =
            (string)Application.Current.FindResource("ElementTypeBlock");

        /// <summary>
        /// These strings must equal the class names written by GetType().Name on save, or saved
        /// blocks of that class cannot be rebuilt.
        /// </summary>
        private static readonly string TypeSchemaBlock_RDC2_0051 =
            (string)Application.Current.FindResource("TypeSchemaBlock_RDC2_0051");
        private static readonly string TypeSchemaBlock_RDC2_0032 =
            (string)Application.Current.FindResource("TypeSchemaBlock_RDC2_0032");
        private static readonly string TypeSchemaBlock_REFLEX =
            (string)Application.Current.FindResource("TypeSchemaBlock_REFLEX");
        private static readonly string TypeSchemaBlock_DSP =
            (string)Application.Current.FindResource("TypeSchemaBlock_DSP");
        private static readonly string TypeSchemaBlock_Control =
            (string)Application.Current.FindResource("TypeSchemaBlock_Control");
        private static readonly string TypeSchemaBlock_DSPCell =
            (string)Application.Current.FindResource("TypeSchemaBlock_DSPCell");
        private static readonly string TypeSchemaBlock_LED =
            (string)Application.Current.FindResource("TypeSchemaBlock_LED");

        private static readonly string BlockTitleSeparator =
            (string)Application.Current.FindResource("BlockTitleSeparator");

        private static readonly string RDC2_0050_Module =
            (string)Application.Current.FindResource("RDC2_0050_Module");
        private static readonly string RDC2_0059_Module =
            (string)Application.Current.FindResource("RDC2_0059_Module");
        private static readonly string PCM5142_Module =
            (string)Application.Current.FindResource("PCM5142_Module");
        private static readonly string PCM5242_Module =
            (string)Application.Current.FindResource("PCM5242_Module");

        /// <summary>
        /// The resource must be a boxed int, or this cast throws InvalidCastException. It sets the
        /// fixed length of the Paths array on both save and load.
        /// </summary>
        private static readonly int RDC2_0050_CELL_PATHS_COUNT =
            (int)Application.Current.FindResource("RDC2_0050_CELL_PATHS_COUNT");

        /// <summary>
        /// Tags written as the first field of component lines. Changing one stops files already
        /// written with the old text from loading.
        /// </summary>
        private static readonly string DSPPropertyTransfer = "Transfer";
        private static readonly string DSPPropertyCell = "Cell";
        private static readonly string DSPPropertyParameter = "Parameter";
        private static readonly string DSPPropertyAddress = "BusAddress";
        private static readonly string DSPCellPropertyRegData = "RegData";
        private static readonly string DSPCellPropertyEnData = "EnData";
        private static readonly string DSPCellPropertyPaths = "Paths";
        private static readonly string StartUpDelayProperty = "StartUpDelay";
        private static readonly string SoundUSBProperty = "USBInfo";

        /// <summary>
        /// Line positions inside a region: 0 is the begin line, 1 the description or first node
        /// line, and 2 the first component line.
        /// </summary>
        private const int RegionHeaderLineIndex = 0;
        private const int BlockDescriptionLineIndex = 1;
        private const int BlockFirstComponentLineIndex = 2;
        /// <summary>
        /// Field order of the description line. ConvertSchemaBlockToFileRegion writes it and
        /// ConvertFileRegionToSchemaElement reads it.
        /// </summary>
        private const int UITypeIndex = 0, BlockModuleTypeIndex = 1, BlockTitleIndex = 2,
            BlockSubTitleIndex = 3, BlockBlockTypeIndex = 4, BlockPointXIndex = 5, BlockPointYIndex = 6,
            BlockParamsCount = 7; // block access indexes

        /// <summary>
        /// StartUpDelay line layout: tag, active flag, delay index.
        /// </summary>
        private const int PropertyTypeIndex = 0, StartDelayActiveIndex = 1, StartDelayIndexIndex = 2,
            StartDelayParamsCount = 3;

        /// <summary>
        /// Node line layout used by both connection converters.
        /// </summary>
        private const int NodeNameIndex = 0, NodeAnchorNumberIndex = 1, NodeAnchorTypeIndex = 2,
            NodeAnchorXIndex = 3, NodeAnchorYIndex = 4, ConNodeParamsCount = 5; // connection access indexes

        /// <summary>
        /// Field 0 of every DSP component line is its tag. TransferParamsCount equals
        /// TransferDataStartIndex because the fixed transfer fields end where the data bytes begin.
        /// </summary>
        private const int DSPPropertyTypeIndex = 0;
        // DSP propery transfer indexes
        private const int TransferTypeIndex = 1, TransferAddressIndex = 2, TransferAdrIncrIndex = 3,
            TransferSizeIndex = 4, TransferDataStartIndex = 5, TransferParamsCount = 5;

        /// <summary>
        /// Cell line layout. CellParamsCount is one past the last index.
        /// </summary>
        private const int CellTitleIndex = 1, CellDSPTitleIndex = 2, CellTypeIndex = 3,
            CellIsControllableIndex = 4, CellIsBypassableIndex = 5, CellParamsCount = 6;

        /// <summary>
        /// Parameter line layout. ParamParamsCount equals ParamDataIndex because data bytes follow
        /// the four fixed fields.
        /// </summary>
        private const int ParamNameIndex = 1, ParamAddressIndex = 2, ParamSizeIndex = 3,
            ParamDataIndex = 4, ParamParamsCount = 4;

        /// <summary>
        /// Bus address line layout: tag at index 0, address at index 1.
        /// </summary>
        private const int AddressBusAddressIndex = 1, AddressParamsCount = 2;

        /// <summary>
        /// In DSP cell block lines, field 0 is the property name and values start at field 1.
        /// </summary>
        private const int CellPropertyDataIndex = 1;
        private const int CellPropertyNameIndex = 0;

        /// <summary>
        /// In the LED line, field 0 holds the default event block index, so the bytes start at 1.
        /// </summary>
        private const int LEDDataIndex = 1;

        private const int SoundPropertyIndex = 0;

        /// <summary>
        /// USB line layout. USBParamsCount of 14 leaves room for 10 device names after the four
        /// leading fields, so a SPEAKER_CONFIGURATION_COUNT above 10 would overrun the array on
        /// save. Unfilled entries are null, and string.Join writes them as empty fields.
        /// </summary>
        private const int USBVIDIndex = 1, USBPIDIndex = 2, USBManufactIndex = 3,
                            USBDevName1Index = 4, USBParamsCount = 14;
    }
}
