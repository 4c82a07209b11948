using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace ChipStudio
{
    /// <summary>
    /// Builds the boot image that the controller board reads from its memory. Numbers of more
    /// than one byte are written high byte first.
    ///
    /// Image of one project (Make):
    ///   controller  core ID (1)
    ///   GPIO        function count (1), then each line's function index (1), in the order of
    ///               the controller's GetGPIOFunctions
    ///   regulation  pin flags (2): bit n set when pin n is an input the firmware polls (an
    ///               RDC2-0051 or RDC2-0032 block; 0 for a Reflex)
    ///   pixel, CEC  flags (1): bit 0 set when the pixel strip is on, bit 1 when CEC is on (0
    ///               for a Reflex)
    ///   start delay active (1), timer prescaler (2), timer reload (2)
    ///   DSPs        count (1), then each DSP block in canvas order:
    ///               core ID (1), controller line of its I2C or SPI wire (1), bus (1),
    ///               controller line of its CS wire (1, 0xFF for none), bus address (1),
    ///               transfer count (2), transfers
    ///   transfer    type (1), address (2), address increment (1), size (2), then size data
    ///               bytes for Write and Poll
    ///   controls    count (1), then each potentiometer, button or switch wired to a DSP cell:
    ///               controller pin (1), type (1: 0 potentiometer, 1 button, 2 switch),
    ///               index of the cell's DSP in the DSP list (1), cell anchor (1: 0 regulation,
    ///               1 enable), paths (1: bit n set when path n is chosen; 0 for a cell with
    ///               no paths), parameter count (1), each parameter's address (2) and size (1),
    ///               value count (2), then the values (regulation or enable table, each value
    ///               the bytes of all parameters together)
    ///   LEDs        count (1), then each LED wired to the controller: controller pin (1), index
    ///               of the control whose cell entry it follows (1, 0xFF for none), state count
    ///               (2), the states (1 each: 0 off, 1 on)
    ///   Reflex only USB VID, PID, manufacturer and the ten device names, each as length (1)
    ///               and ASCII text; then the ten speaker configurations, each boot active (1),
    ///               boot flow (1), DSP count (1), then each DSP's transfer count (2) and
    ///               transfers, DSPs in canvas order
    ///
    /// Combo image (CombineProjects): type (1), subtype (1), part count (1), then each part's
    /// image length (4) and image.
    /// </summary>
    public static class BootImage
    {
        public enum ErrorCodes
        {
            OK,
            NoController,
            DSPNotConnected,
            ControlNotConnected
        };

        private const byte NOT_CONNECTED = 0xFF;
        private const int DSP_I2C_ANCHOR = 0;
        private const int DSP_SPI_ANCHOR = 1;
        private const int DSP_CS_ANCHOR = 2;
        private const int LED_ANCHOR = 0;

        private static readonly string DSPNotConnectedInfo = "The DSP is not connected to the controller: ";
        private static readonly string ControlNotConnectedInfo = "The control is not connected to the controller: ";

        public static ErrorCodes Make(UIElementCollection Schema, out List<byte> Image)
        {
            Image = new List<byte>();
            List<SchemaBlock> Blocks = Schema.OfType<SchemaBlock>().ToList();
            List<Connection> Wires = Schema.OfType<Connection>().ToList();

            SchemaBlock Controller = Blocks.FirstOrDefault(b => b.BlockType == SchemaBlock.SchemaBlockTypes.Controller);
            if (Controller == null)
            {
                return ErrorCodes.NoController;
            }

            //************************************************************
            // Controller
            ISchemaController ControllerSettings = Controller as ISchemaController;
            Image.Add(Controller.CoreID);

            List<int> Functions = Controller.GetGPIOFunctions();
            Image.Add((byte)Functions.Count);
            Image.AddRange(Functions.Select(f => (byte)f));

            SchemaBlock_RDC2_0051Rev2 Rev2 = Controller as SchemaBlock_RDC2_0051Rev2;
            int RegulationFlags = 0;
            bool[] RegulationGPIO = Rev2?.GetRegulationGPIO() ?? new bool[0];
            for (int Pin = 0; Pin < RegulationGPIO.Length; Pin++)
            {
                RegulationFlags |= RegulationGPIO[Pin] ? (1 << Pin) : 0;
            }
            AddNumber(Image, RegulationFlags, 2);
            Image.Add((byte)((Rev2?.PixelSettings.IsEnabled == true ? 1 : 0) | (Rev2?.CECSettings?.IsEnabled == true ? 2 : 0)));

            bool IsDelayActive;
            int DelayIndex, TimPSC, TimARR;
            ControllerSettings.GetStartDelayParams(out IsDelayActive, out DelayIndex);
            ControllerSettings.GetStartDelay(out TimPSC, out TimARR);
            Image.Add((byte)(IsDelayActive ? 1 : 0));
            AddNumber(Image, TimPSC, 2);
            AddNumber(Image, TimARR, 2);

            //************************************************************
            // DSPs
            List<SchemaBlock_DSP> DSPs = Blocks.OfType<SchemaBlock_DSP>().ToList();
            Image.Add((byte)DSPs.Count);
            foreach (SchemaBlock_DSP DSP in DSPs)
            {
                int BusLine = ControllerLine(Wires, Controller, DSP, DSP_I2C_ANCHOR);
                if (BusLine == NOT_CONNECTED)
                {
                    BusLine = ControllerLine(Wires, Controller, DSP, DSP_SPI_ANCHOR);
                }
                if (BusLine == NOT_CONNECTED)
                {
                    MessageBox.Show(DSPNotConnectedInfo + DSP.FullName, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return ErrorCodes.DSPNotConnected;
                }

                List<DataTransfer> Transfers;
                List<DSPCell> Cells;
                DSP.GetParameters(out Transfers, out Cells);
                Image.Add(DSP.CoreID);
                Image.Add((byte)BusLine);
                Image.Add(Rev2?.GetInterfaceNum((byte)BusLine) ?? 0);
                Image.Add((byte)ControllerLine(Wires, Controller, DSP, DSP_CS_ANCHOR));
                Image.Add(DSP.BusAddress);
                AddTransfers(Image, Transfers);
            }

            //************************************************************
            // Controls
            List<ConnectionNode> ControlCellNodes = new List<ConnectionNode>();
            List<byte> Controls = new List<byte>();
            foreach (SchemaBlock_Control Control in Blocks.OfType<SchemaBlock_Control>())
            {
                int Pin = ControllerLine(Wires, Controller, Control, SchemaBlock_Control.TO_CONTROLLER_POINT_INDEX);
                if (Pin == NOT_CONNECTED)
                {
                    MessageBox.Show(ControlNotConnectedInfo + Control.FullName, "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return ErrorCodes.ControlNotConnected;
                }

                ConnectionNode CellNode = WiredTo(Wires, Control.FullName, SchemaBlock_Control.TO_DSP_CELL_POINT_INDEX).FirstOrDefault();
                SchemaBlock_DSPCell CellBlock = (CellNode == null) ? null : Blocks.OfType<SchemaBlock_DSPCell>().FirstOrDefault(c => c.FullName == CellNode.BlockName);
                if (CellBlock == null || CellBlock.Cell == null)
                {
                    continue;
                }

                List<byte> Values;
                if (CellNode.AnchorNumber == 0)
                {
                    CellBlock.GetData(out Values);
                }
                else
                {
                    CellBlock.GetEnData(out Values);
                }

                Controls.Add((byte)Pin);
                Controls.Add((byte)(Control.BlockType - SchemaBlock.SchemaBlockTypes.Resistor));
                Controls.Add((byte)DSPs.FindIndex(d => d.Title == CellBlock.SubTitle));
                Controls.Add((byte)CellNode.AnchorNumber);
                int[] Paths;
                CellBlock.GetPaths(out Paths);
                Controls.Add((byte)Enumerable.Range(0, Paths.Length).Sum(n => Paths[n] << n));
                Controls.Add((byte)CellBlock.Cell.Parameters.Count);
                foreach (DSPCellParameter Parameter in CellBlock.Cell.Parameters)
                {
                    AddNumber(Controls, Parameter.Address, 2);
                    Controls.Add(Parameter.Size);
                }
                AddNumber(Controls, (CellNode.AnchorNumber == 0) ? CellBlock.ValuesCount : CellBlock.EnValuesCount, 2);
                Controls.AddRange(Values);
                ControlCellNodes.Add(CellNode);
            }
            Image.Add((byte)ControlCellNodes.Count);
            Image.AddRange(Controls);

            //************************************************************
            // LEDs
            List<byte> LEDs = new List<byte>();
            int LEDsCount = 0;
            foreach (SchemaBlock_LED LED in Blocks.OfType<SchemaBlock_LED>())
            {
                int Pin = ControllerLine(Wires, Controller, LED, LED_ANCHOR);
                if (Pin == NOT_CONNECTED)
                {
                    continue;
                }

                ConnectionNode EventNode = LED.GetEventBlockConnectionNode();
                int ControlIndex = (EventNode == null) ? -1 : ControlCellNodes.FindIndex(n => n.BlockName == EventNode.BlockName && n.AnchorNumber == EventNode.AnchorNumber);
                List<byte> States = new List<byte>();
                LED.GetData(ref States);

                LEDs.Add((byte)Pin);
                LEDs.Add((ControlIndex == -1) ? NOT_CONNECTED : (byte)ControlIndex);
                AddNumber(LEDs, States.Count, 2);
                LEDs.AddRange(States);
                LEDsCount++;
            }
            Image.Add((byte)LEDsCount);
            Image.AddRange(LEDs);

            //************************************************************
            // Reflex
            SchemaBlock_Reflex Reflex = Controller as SchemaBlock_Reflex;
            if (Reflex != null)
            {
                USBDeviceInfo USBInfo;
                Reflex.GetUSBInfo(out USBInfo);
                foreach (string Text in new string[] { USBInfo.VID, USBInfo.PID, USBInfo.Manufacturer }.Concat(USBInfo.DeviceNames))
                {
                    byte[] Bytes = Encoding.ASCII.GetBytes(Text ?? "");
                    Image.Add((byte)Bytes.Length);
                    Image.AddRange(Bytes);
                }

                foreach (SpeakerConf Configuration in Reflex.GetSpeakerConfigurations())
                {
                    Image.Add((byte)(Configuration.IsBootActive ? 1 : 0));
                    Image.Add((byte)Configuration.BootFlow);
                    Image.Add((byte)Configuration.DSPList.Count);
                    foreach (SpeakerDSP DSP in Configuration.DSPList)
                    {
                        AddTransfers(Image, DSP.BootSequence);
                    }
                }
            }

            return ErrorCodes.OK;
        }

        public static void CombineProjects(int Type, int SubType, List<ComboProjectPart> Parts, out List<byte> Image)
        {
            Image = new List<byte>();
            Image.Add((byte)Type);
            Image.Add((byte)SubType);
            Image.Add((byte)Parts.Count);
            foreach (ComboProjectPart Part in Parts)
            {
                AddNumber(Image, Part.Image.Count, 4);
                Image.AddRange(Part.Image);
            }
        }

        //************************************************************
        #region Support Functions

        /// <summary>
        /// The other ends of the wires on a block's anchor.
        /// </summary>
        private static IEnumerable<ConnectionNode> WiredTo(List<Connection> Wires, string BlockName, int AnchorNumber)
        {
            foreach (Connection Wire in Wires)
            {
                int Index = Wire.Nodes.FindIndex(n => n.BlockName == BlockName && n.AnchorNumber == AnchorNumber);
                if (Index != -1 && Wire.Nodes.Count == 2)
                {
                    yield return Wire.Nodes[1 - Index];
                }
            }
        }

        /// <summary>
        /// The controller line wired to a block's anchor, or NOT_CONNECTED.
        /// </summary>
        private static int ControllerLine(List<Connection> Wires, SchemaBlock Controller, SchemaBlock Block, int AnchorNumber)
        {
            ConnectionNode Node = WiredTo(Wires, Block.FullName, AnchorNumber).FirstOrDefault(n => n.BlockName == Controller.FullName);
            return (Node == null) ? NOT_CONNECTED : Node.AnchorNumber;
        }

        private static void AddTransfers(List<byte> Image, List<DataTransfer> Transfers)
        {
            AddNumber(Image, Transfers.Count, 2);
            foreach (DataTransfer Transfer in Transfers)
            {
                Image.Add((byte)Transfer.Type);
                AddNumber(Image, Transfer.Address, 2);
                Image.Add(Transfer.AddressIncrement);
                AddNumber(Image, Transfer.Size, 2);
                if (Transfer.Type == DataTransfer.TransferTypes.Write || Transfer.Type == DataTransfer.TransferTypes.Poll)
                {
                    Image.AddRange(Transfer.Data);
                }
            }
        }

        private static void AddNumber(List<byte> Image, int Value, int Size)
        {
            for (int Shift = (Size - 1) * 8; Shift >= 0; Shift -= 8)
            {
                Image.Add((byte)(Value >> Shift));
            }
        }

        #endregion
    }
}
