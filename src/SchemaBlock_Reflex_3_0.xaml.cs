/*
 * Implements a schematic block for a controller with 32 configurable GPIO lines, two GPIO-side bus
 * interface lines, two DSP-side bus interface lines and one pixel-LED output, each shown as a row
 * with a connection anchor. Parallel static tables, indexed first by line and then by the selected
 * function index, give each line's function texts, its own anchor type and the anchor type a peer
 * must have. The function-changed handlers copy those table entries into the row's connection
 * point and into CorrespondingAnchors, and ApplyAnchorFilter reads them while a connection is
 * being drawn. Switching on a GPIO interface, a controller option or the pixel module resets
 * certain GPIO lines to not active and disables them. USB packet handlers switch the status area
 * between connected and disconnected states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ChipStudio
{
    public partial class SchemaBlock_Reflex_3_0 : SchemaBlock, ISchemaController
    {
        /// <summary>
        /// Identity byte read from application resources when the class is first used; the cast
        /// needs the resource to be a byte. It becomes CoreID of every instance and is the value
        /// HWConnectedEventHandler compares with byte 3 of an incoming packet.
        /// </summary>
        private static readonly byte Reflex_3_0_ID = (byte)Application.Current.FindResource("Reflex_3_0_ID");

        /// <summary>
        /// Column 0 of every row in GPIO_Functions, GPIO_Activity and all anchor tables is the
        /// not-active entry (GPIO_NOT_ACTIVE paired with EMPTY), so this index is the state each
        /// line starts in.
        /// </summary>
        private const int GPIO_NOT_ACTIVE_STRING_INDEX = 0;

        private const int GPIO_FUNCTION_LENGTH = 70;
        private const int GPIO_TITLE_LENGTH = 10;
        private const int INTERFACE_TITLE_LENGTH = 20;

        private static readonly string LEDGpioTitle = (string)Application.Current.FindResource("GPIO_LED");

        /// <summary>
        /// GPIO_NOT_ACTIVE is element 0 of every GPIO_Functions row and of GPIO_Activity, so
        /// selection index 0 means not active on every combo box of this block.
        /// </summary>
        private static readonly string GPIO_NOT_ACTIVE = (string)Application.Current.FindResource("GPIO_NOT_ACTIVE");
        private static readonly string GPIO_ACTIVE = (string)Application.Current.FindResource("GPIO_ACTIVE");

        //GPIOs
        private static readonly string GPIO_BUTTON = (string)Application.Current.FindResource("GPIO_BUTTON");
        private static readonly string GPIO_SWITCH = (string)Application.Current.FindResource("GPIO_SWITCH");
        private static readonly string GPIO_ADC = (string)Application.Current.FindResource("GPIO_ADC");
        private static readonly string GPIO_LED = (string)Application.Current.FindResource("GPIO_LED");
        private static readonly string GPIO_CHIP_SELECT = (string)Application.Current.FindResource("GPIO_CHIP_SELECT");

        private static readonly string GPIO_SPI_SCK = (string)Application.Current.FindResource("GPIO_SPI_SCK");
        private static readonly string GPIO_SPI_MISO = (string)Application.Current.FindResource("GPIO_SPI_MISO");
        private static readonly string GPIO_SPI_MOSI = (string)Application.Current.FindResource("GPIO_SPI_MOSI");
        private static readonly string GPIO_I2C2_SCL = (string)Application.Current.FindResource("GPIO_I2C2_SCL");
        private static readonly string GPIO_I2C2_DATA = (string)Application.Current.FindResource("GPIO_I2C2_DATA");

        private static readonly string GPIO_ENCODER_0A = (string)Application.Current.FindResource("GPIO_ENCODER_0A");
        private static readonly string GPIO_ENCODER_0B = (string)Application.Current.FindResource("GPIO_ENCODER_0B");
        private static readonly string GPIO_ENCODER_1A = (string)Application.Current.FindResource("GPIO_ENCODER_1A");
        private static readonly string GPIO_ENCODER_1B = (string)Application.Current.FindResource("GPIO_ENCODER_1B");
        private static readonly string GPIO_ENCODER_2A = (string)Application.Current.FindResource("GPIO_ENCODER_2A");
        private static readonly string GPIO_ENCODER_2B = (string)Application.Current.FindResource("GPIO_ENCODER_2B");
        private static readonly string GPIO_ENCODER_3A = (string)Application.Current.FindResource("GPIO_ENCODER_3A");
        private static readonly string GPIO_ENCODER_3B = (string)Application.Current.FindResource("GPIO_ENCODER_3B");
        private static readonly string GPIO_ENCODER_4A = (string)Application.Current.FindResource("GPIO_ENCODER_4A");
        private static readonly string GPIO_ENCODER_4B = (string)Application.Current.FindResource("GPIO_ENCODER_4B");
        private static readonly string GPIO_ENCODER_5A = (string)Application.Current.FindResource("GPIO_ENCODER_5A");
        private static readonly string GPIO_ENCODER_5B = (string)Application.Current.FindResource("GPIO_ENCODER_5B");
        private static readonly string GPIO_ENCODER_6A = (string)Application.Current.FindResource("GPIO_ENCODER_6A");
        private static readonly string GPIO_ENCODER_6B = (string)Application.Current.FindResource("GPIO_ENCODER_6B");
        private static readonly string GPIO_ENCODER_7A = (string)Application.Current.FindResource("GPIO_ENCODER_7A");
        private static readonly string GPIO_ENCODER_7B = (string)Application.Current.FindResource("GPIO_ENCODER_7B");

        /// <summary>
        /// GPIO_ENCODER and ENCODER_B_LINE are not offered as functions; GetRegulationGPIO searches
        /// each selected function text for them to tell encoder A entries from B entries.
        /// </summary>
        private static readonly string GPIO_ENCODER = (string)Application.Current.FindResource("GPIO_ENCODER");
        private static readonly string ENCODER_B_LINE = (string)Application.Current.FindResource("ENCODER_B_LINE");

        private static readonly string GPIO_PMBUTTON_0P = (string)Application.Current.FindResource("GPIO_PMBUTTON_0P");
        private static readonly string GPIO_PMBUTTON_0M = (string)Application.Current.FindResource("GPIO_PMBUTTON_0M");
        private static readonly string GPIO_PMBUTTON_1P = (string)Application.Current.FindResource("GPIO_PMBUTTON_1P");
        private static readonly string GPIO_PMBUTTON_1M = (string)Application.Current.FindResource("GPIO_PMBUTTON_1M");
        private static readonly string GPIO_PMBUTTON_2P = (string)Application.Current.FindResource("GPIO_PMBUTTON_2P");
        private static readonly string GPIO_PMBUTTON_2M = (string)Application.Current.FindResource("GPIO_PMBUTTON_2M");
        private static readonly string GPIO_PMBUTTON_3P = (string)Application.Current.FindResource("GPIO_PMBUTTON_3P");
        private static readonly string GPIO_PMBUTTON_3M = (string)Application.Current.FindResource("GPIO_PMBUTTON_3M");
        private static readonly string GPIO_PMBUTTON_4P = (string)Application.Current.FindResource("GPIO_PMBUTTON_4P");
        private static readonly string GPIO_PMBUTTON_4M = (string)Application.Current.FindResource("GPIO_PMBUTTON_4M");
        private static readonly string GPIO_PMBUTTON_5P = (string)Application.Current.FindResource("GPIO_PMBUTTON_5P");
        private static readonly string GPIO_PMBUTTON_5M = (string)Application.Current.FindResource("GPIO_PMBUTTON_5M");
        private static readonly string GPIO_PMBUTTON_6P = (string)Application.Current.FindResource("GPIO_PMBUTTON_6P");
        private static readonly string GPIO_PMBUTTON_6M = (string)Application.Current.FindResource("GPIO_PMBUTTON_6M");
        private static readonly string GPIO_PMBUTTON_7P = (string)Application.Current.FindResource("GPIO_PMBUTTON_7P");
        private static readonly string GPIO_PMBUTTON_7M = (string)Application.Current.FindResource("GPIO_PMBUTTON_7M");

        private static readonly string GPIO_PMBUTTON    = (string)Application.Current.FindResource("GPIO_PMBUTTON");
        private static readonly string GPIO_MUTE_OUT    = (string)Application.Current.FindResource("GPIO_MUTE_OUT");

        private static readonly string PMBUTTON_M_LINE = (string)Application.Current.FindResource("PMBUTTON_M_LINE");

        private static readonly string GPIO_PIXEL_LED = (string)Application.Current.FindResource("GPIO_PIXEL_LED");

        /// <summary>
        /// Status texts: FirmwareWord prefixes the version string, and MemoryChip is the base text
        /// that HWConnectedEventHandler extends with MemoryDetected or MemoryNotDetected.
        /// </summary>
        private static readonly string FirmwareWord = (string)Application.Current.FindResource("FirmwareWord");
        private static readonly string MemoryChip = (string)Application.Current.FindResource("MemoryChip");
        private static readonly string MemoryDetected = (string)Application.Current.FindResource("MemoryDetected");
        private static readonly string MemoryNotDetected = (string)Application.Current.FindResource("MemoryNotDetected");

        private static readonly string Interace_I2C = (string)Application.Current.FindResource("Interace_I2C");
        private static readonly string Interace_SPI = (string)Application.Current.FindResource("Interace_SPI");
        private static readonly string Interace_CS = (string)Application.Current.FindResource("Interace_CS");

        
        private static readonly string[][] GPIO_Functions = {
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_0A,   GPIO_PMBUTTON_0P},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_0B,   GPIO_PMBUTTON_0M},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_1A,   GPIO_PMBUTTON_1P},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_1B,   GPIO_PMBUTTON_1M},
            
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_SPI_SCK    ,   GPIO_LED,   GPIO_ENCODER_2A,   GPIO_PMBUTTON_2P},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_SPI_MISO   ,   GPIO_LED,   GPIO_ENCODER_2B,   GPIO_PMBUTTON_2M},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_SPI_MOSI   ,   GPIO_LED,   GPIO_ENCODER_3A,   GPIO_PMBUTTON_3P},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_3B,   GPIO_PMBUTTON_3M},
            
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_4A,   GPIO_PMBUTTON_4P},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_4B,   GPIO_PMBUTTON_4M},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_I2C2_SCL   ,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_5A,   GPIO_PMBUTTON_5P},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_I2C2_DATA  ,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_5B,   GPIO_PMBUTTON_5M},
            
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_6A,   GPIO_PMBUTTON_6P},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_6B,   GPIO_PMBUTTON_6M},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},

            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED, GPIO_MUTE_OUT},

            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},

            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_7A,   GPIO_PMBUTTON_7P},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED,   GPIO_ENCODER_7B,   GPIO_PMBUTTON_7M},

            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,           GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,           GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,           GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,           GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_ADC,           GPIO_CHIP_SELECT,   GPIO_LED},

            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED},
            new string[] { GPIO_NOT_ACTIVE,         GPIO_BUTTON ,   GPIO_SWITCH ,   GPIO_CHIP_SELECT,   GPIO_LED}
        };

        /// <summary>
        /// Choices for interface lines: index 0 not active, index 1 active; the interface anchor
        /// tables use the same two columns.
        /// </summary>
        private static readonly string[] GPIO_Activity = {
            GPIO_NOT_ACTIVE,
            GPIO_ACTIVE
        };

        /// <summary>
        /// Titles of the two GPIO interface lines; GPIOInterfaceFunction_Changed finds the line
        /// index by searching this array for the title it receives, so each title must be unique
        /// here.
        /// </summary>
        private static readonly string[] GPIOInterface_Titles = new string[] {
            Interace_I2C,
            Interace_SPI
        };

        /// <summary>
        /// Same texts as GPIOInterface_Titles, but DSPInterfaceFunction_Changed searches this
        /// array, so the index it finds is the DSP line's position in its own group.
        /// </summary>
        private static readonly string[] DSPInterface_Titles = new string[] {
            Interace_I2C,
            Interace_SPI
        };

        private static readonly string[] Pixel_Types = new string[] {
            "RGB",
            "RGBW"
        };

        private static readonly int[][] GPIOInterface_Lines = new int[][] {
            new int[] { 10, 11},
            new int[] { 4, 5, 6 }
        };

        /// <summary>
        /// Function index forced onto each claimed line. Rows 10 and 11 of GPIO_Functions hold the
        /// I2C pin functions at column 3 and rows 4 to 6 hold the SPI pin functions at column 4, so
        /// these values must follow those columns if the rows change.
        /// </summary>
        private static readonly int[] GPIOInterface_FunctionIndex = new int[] {
            3, //I2C
            4  //SPI
        };

        /// <summary>
        /// Row counts per group; connection-point numbers are handed out consecutively from them,
        /// giving 0 to 31 for GPIO lines, 32 and 33 for GPIO interfaces, 34 and 35 for DSP
        /// interfaces and 36 for the pixel line.
        /// </summary>
        private const int GPIOS_GROUP_GPIO_COUNT = 32;
        private const int GPIOI_GROUP_GPIO_COUNT = 2;
        private const int DSPI_GROUP_GPIO_COUNT = 2;
        private const int PIXEL_GROUP_GPIO_COUNT = 1;

        private const int DSPI_I2C_INDEX = 0;
        private const int DSPI_SPI_INDEX = 1;

        /// <summary>
        /// Positions of each group inside GPIOLines and CorrespondingAnchors.
        /// </summary>
        private const int GPIOS_GROUP_INDEX = 0;
        private const int GPIOI_GROUP_INDEX = 1;
        private const int DSPI_GROUP_INDEX = 2;
        private const int PIXEL_GROUP_INDEX = 3;

        /// <summary>
        /// Sizes GPIOLines and CorrespondingAnchors and bounds the filter loops; it has to agree
        /// with the four group indexes above.
        /// </summary>
        private int GPIO_GROUPS_COUNT = 4;

        private const int FIX_PROJ_GPIO_NUM = 3;

        private const int FREQ_GPIO_NUM_1 = 7;
        private const int FREQ_GPIO_NUM_2 = 8;
        private const int FREQ_GPIO_NUM_3 = 9;

        private const int PWR_EVENT_GPIO_NUM = 14;
        private const int RELAY_GPIO_NUM = 15;

        private const int PIXEL_GPIO_NUM = 18;
        private const int GEN_SEL_GPIO_NUM = 19;

        private const int RES_GPIO_NUM_1 = 20;
        private const int RES_GPIO_NUM_2 = 21;

        /// <summary>
        /// Page size reported through MemoryPageSize.
        /// </summary>
        private const ushort ICPageSize = 256;

        private static readonly Anchor.Anchors[][] GPIOAnchor = {
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderA,   Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderA,   Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.EMPTY,                   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderA,   Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.EMPTY,                   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.EMPTY,                   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderA,   Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderA,   Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.EMPTY,          Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderA,   Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.EMPTY,          Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderA,   Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.EMPTY },

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderA,   Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED,   Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromADCToPOT,   Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromControllerToKey,        Anchor.Anchors.FromControllerToSwitch,    Anchor.Anchors.FromMasterToSlave_CS,   Anchor.Anchors.FromControllerToLED}
        };

        /// <summary>
        /// Anchor type a node on another block must have for this line to stay selectable, indexed
        /// like GPIO_Functions; each entry is the reverse of the matching GPIOAnchor entry, so
        /// FromControllerToKey pairs with FromKeyToController and FromADCToPOT with FromPOTToADC.
        /// </summary>
        private static readonly Anchor.Anchors[][] GPIOCorrespondingAnchor = {
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderAToController,   Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderBToController,   Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderAToController,   Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderBToController,   Anchor.Anchors.FromPMButtonMToController},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.EMPTY   ,                Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderAToController,   Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.EMPTY   ,                Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderBToController,   Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.EMPTY   ,                Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderAToController,   Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderBToController,   Anchor.Anchors.FromPMButtonMToController},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderAToController,   Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderBToController,   Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.EMPTY,          Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderAToController,   Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.EMPTY,          Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderBToController,   Anchor.Anchors.FromPMButtonMToController},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderAToController,   Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderBToController,   Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.EMPTY },

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderAToController,   Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController,   Anchor.Anchors.FromEncoderBToController,   Anchor.Anchors.FromPMButtonMToController},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromPOTToADC,   Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},

            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController},
            new Anchor.Anchors[]{Anchor.Anchors.EMPTY,    Anchor.Anchors.FromKeyToController,        Anchor.Anchors.FromSwitchToController,    Anchor.Anchors.FromSlaveToMaster_CS,   Anchor.Anchors.FromLEDToController}
        };

        /// <summary>
        /// Own anchor types for the two GPIO interface lines, indexed by interface and then by
        /// GPIO_Activity index; InterfaceAnchor below holds the same pairs for the DSP interface
        /// lines.
        /// </summary>
        private static readonly Anchor.Anchors[][] GPIOInterfaceAnchor = {
            new Anchor.Anchors[]{
                Anchor.Anchors.EMPTY,
                Anchor.Anchors.FromMasterToSlave_I2C
            },
            new Anchor.Anchors[]{
                Anchor.Anchors.EMPTY,
                Anchor.Anchors.FromMasterToSlave_SPI
            }
        };

        private static readonly Anchor.Anchors[][] InterfaceAnchor = new Anchor.Anchors[][] {
            new Anchor.Anchors[] { Anchor.Anchors.EMPTY, Anchor.Anchors.FromMasterToSlave_I2C },
            new Anchor.Anchors[] { Anchor.Anchors.EMPTY, Anchor.Anchors.FromMasterToSlave_SPI }
        };

        /// <summary>
        /// The pixel line has no function list, so it gets one fixed anchor type and one fixed peer
        /// type, FromPixel, instead of a table.
        /// </summary>
        private static readonly Anchor.Anchors PixelAnchor = Anchor.Anchors.ToPixel;

        /// <summary>
        /// Peer anchor types required by the GPIO interface lines; InterfaceCorrespondingAnchor is
        /// the counterpart for the DSP interface lines.
        /// </summary>
        private static readonly Anchor.Anchors[][] GPIOInterfaceCorrespondingAnchor = {
            new Anchor.Anchors[]{
                Anchor.Anchors.EMPTY,
                Anchor.Anchors.FromSlaveToMaster_I2C,
            },
            new Anchor.Anchors[]{
                Anchor.Anchors.EMPTY,
                Anchor.Anchors.FromSlaveToMaster_SPI,
            }
        };

        private static readonly Anchor.Anchors[][] InterfaceCorrespondingAnchor = new Anchor.Anchors[][] {
            new Anchor.Anchors[] { Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_I2C },
            new Anchor.Anchors[] { Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_SPI }
        };

        private static readonly Anchor.Anchors PixelCorrespondingAnchor = Anchor.Anchors.FromPixel;


        /// <summary>
        /// Choices shown in StartDelaySelector. DelayPSC and DelayARR are parallel arrays, so entry
        /// k of all three belongs together: the default index 4 shows "1000" and yields PSC 17999
        /// and ARR 11999. All three must keep eight entries.
        /// </summary>
        private static readonly string[] DelayStrings = new string[] {
            "5",
            "50",
            "100",
            "500",
            "1000",
            "1500",
            "2000",
            "2500"
        };

        private static readonly int[] DelayPSC = new int[] {
            1079,
            (int)10799,
            (int)21599,
            (int)10799,
            (int)17999,
            (int)17999,
            (int)23999,
            (int)29999
        };

        private static readonly int[] DelayARR = new int[]{
            999,
            999,
            999,
            9999,
            (int)11999,
            (int)17999,
            (int)17999,
            (int)17999
        };

        /// <summary>
        /// Per group and per row, the anchor type a peer node must have; the function-changed
        /// handlers keep it in step with the row's selection and ApplyAnchorFilter compares against
        /// it.
        /// </summary>
        private List<Anchor.Anchors>[] CorrespondingAnchors;

        /// <summary>
        /// Set by HWConnectedEventHandler when a packet carries this block's ID and cleared by
        /// HWRemovedEventHandler, which the constructor also calls.
        /// </summary>
        private bool Ishwconnected;

        public bool IsHWConnected
        {
            get { return Ishwconnected; }
        }

        public ushort MemoryPageSize
        {
            get { return ICPageSize; }
        }

        public override byte CoreID { get; }

        /// <summary>
        /// Four row lists, one per group, each bound to an item control; the position of a row
        /// within its list is the index used by the handlers, option methods and
        /// CorrespondingAnchors.
        /// </summary>
        public List<GPIO>[] GPIOLines;

        private PixelModule _PixelSettings = new PixelModule();

        private ControllerOptions CtrlOptions = new ControllerOptions();

        public const int SPEAKER_CONFIGURATION_COUNT = 10;

        public const int USB_VID_INDEX = 0;
        public const int USB_PID_INDEX = 1;
        /// <summary>
        /// Handed to the options dialog by OptionsButton_Click.
        /// </summary>
        private const UInt32 OPTIONS_MASK = 0x2F;

        /// <summary>
        /// Builds the four groups in a fixed order, numbering connection points consecutively
        /// across them, hooks the per-group function handlers and the anchor-connection handler,
        /// then sets the disconnected status and the default start delay.
        /// </summary>
        public SchemaBlock_Reflex_3_0(string moduletype, SchemaBlockTypes blocktype)
        {
            this.InitializeComponent();
            this.DataContext = this;
            ModuleType = moduletype;
            BlockType = blocktype;
            CoreID = Reflex_3_0_ID;

            // Each group gets an empty list before any row is added, because every loop below
            // appends by group index.
            CorrespondingAnchors = new List<Anchor.Anchors>[GPIO_GROUPS_COUNT];
            GPIOLines = new List<GPIO>[GPIO_GROUPS_COUNT];
            for (int k = 0; k < GPIO_GROUPS_COUNT; k++)
            {
                GPIOLines[k] = new List<GPIO>();
                CorrespondingAnchors[k] = new List<Anchor.Anchors>();
            }

            for (int i = 0; i < GPIOS_GROUP_GPIO_COUNT; i++)
            {
                GPIO NewGPIOLine = new GPIO();
                // The title is the line number as text, which GPIOFunction_Changed parses back to
                // find the row.
                NewGPIOLine.Title = i.ToString();
                NewGPIOLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                NewGPIOLine.TitleLength = GPIO_TITLE_LENGTH;
                // Each combo box gets its own line's row, so it lists only the functions that line
                // supports.
                NewGPIOLine.Function.ItemsSource = GPIO_Functions[i];
                // The selection is made before FunctionChanged is hooked, so construction does not
                // run GPIOFunction_Changed; the anchor type and required peer type are instead
                // taken directly from column 0.
                NewGPIOLine.Function.SelectedIndex = 0;
                NewGPIOLine.ConnectionPoint.Number = i;
                NewGPIOLine.ConnectionPoint.Type = GPIOAnchor[i][GPIO_NOT_ACTIVE_STRING_INDEX];
                NewGPIOLine.FunctionChanged += new GPIO.FunctionChangedEventHandler(GPIOFunction_Changed);

                GPIOLines[GPIOS_GROUP_INDEX].Add(NewGPIOLine);
                // Entries go in the same order as the rows, so CorrespondingAnchors[g][i] and
                // GPIOLines[g][i] always describe the same line.
                CorrespondingAnchors[GPIOS_GROUP_INDEX].Add(GPIOCorrespondingAnchor[i][GPIO_NOT_ACTIVE_STRING_INDEX]);
            }
            GPIOsItems.ItemsSource = GPIOLines[GPIOS_GROUP_INDEX];

            for (int i = 0; i < GPIOI_GROUP_GPIO_COUNT; i++)
            {
                GPIO NewGPIOLine = new GPIO();
                NewGPIOLine.Title = GPIOInterface_Titles[i];
                NewGPIOLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                NewGPIOLine.TitleLength = INTERFACE_TITLE_LENGTH;
                // Interface lines choose only between not active and active.
                NewGPIOLine.Function.ItemsSource = GPIO_Activity;
                NewGPIOLine.Function.SelectedIndex = 0;
                // Numbers continue after the 32 GPIO lines: 32 for the I2C row, 33 for the SPI
                // row.
                NewGPIOLine.ConnectionPoint.Number = GPIOS_GROUP_GPIO_COUNT + i;
                NewGPIOLine.ConnectionPoint.Type = GPIOInterfaceAnchor[i][GPIO_NOT_ACTIVE_STRING_INDEX];
                NewGPIOLine.FunctionChanged += new GPIO.FunctionChangedEventHandler(GPIOInterfaceFunction_Changed);
                NewGPIOLine.FlipHorizontal();

                GPIOLines[GPIOI_GROUP_INDEX].Add(NewGPIOLine);
                CorrespondingAnchors[GPIOI_GROUP_INDEX].Add(GPIOInterfaceCorrespondingAnchor[i][GPIO_NOT_ACTIVE_STRING_INDEX]);
            }
            GPIOInterfacesItems.ItemsSource = GPIOLines[GPIOI_GROUP_INDEX];

            for (int i = 0; i < DSPI_GROUP_GPIO_COUNT; i++)
            {
                GPIO NewGPIOLine = new GPIO();
                NewGPIOLine.Title = DSPInterface_Titles[i];
                NewGPIOLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                NewGPIOLine.TitleLength = INTERFACE_TITLE_LENGTH;
                NewGPIOLine.Function.ItemsSource = GPIO_Activity;
                NewGPIOLine.Function.SelectedIndex = 0;
                // DSP interface rows receive 34 and 35.
                NewGPIOLine.ConnectionPoint.Number = GPIOS_GROUP_GPIO_COUNT + GPIOI_GROUP_GPIO_COUNT + i;
                NewGPIOLine.ConnectionPoint.Type = InterfaceAnchor[i][GPIO_NOT_ACTIVE_STRING_INDEX];
                NewGPIOLine.FunctionChanged += new GPIO.FunctionChangedEventHandler(DSPInterfaceFunction_Changed);
                NewGPIOLine.FlipHorizontal();

                GPIOLines[DSPI_GROUP_INDEX].Add(NewGPIOLine);
                CorrespondingAnchors[DSPI_GROUP_INDEX].Add(InterfaceCorrespondingAnchor[i][GPIO_NOT_ACTIVE_STRING_INDEX]);
            }
            DSPInterfacesItems.ItemsSource = GPIOLines[DSPI_GROUP_INDEX];

            PixelPanel.Visibility = Visibility.Visible;

            for (int i = 0; i < PIXEL_GROUP_GPIO_COUNT; i++)
            {
                GPIO NewGPIOLine = new GPIO();
                NewGPIOLine.Title = GPIO_PIXEL_LED;
                NewGPIOLine.TitleLength = GPIO_TITLE_LENGTH * 4;
                // Number 36. The pixel row has no function list and starts unconnectable; only
                // SetPixelConnectivity changes that.
                NewGPIOLine.ConnectionPoint.Number = GPIOS_GROUP_GPIO_COUNT + GPIOI_GROUP_GPIO_COUNT + DSPI_GROUP_GPIO_COUNT + i;
                NewGPIOLine.ConnectionPoint.Type = PixelAnchor;
                NewGPIOLine.IsConnectable = false;

                GPIOLines[PIXEL_GROUP_INDEX].Add(NewGPIOLine);
                CorrespondingAnchors[PIXEL_GROUP_INDEX].Add(PixelCorrespondingAnchor);
            }
            PixelsItems.ItemsSource = GPIOLines[PIXEL_GROUP_INDEX];

            // Every row's connection point, the pixel row included, reports presses to
            // ConnectionPoint_LeftButtonDown; Dispose removes these same subscriptions.
            foreach(List<GPIO> GpioList in GPIOLines)
            {
                foreach (GPIO gpio in GpioList)
                {
                    gpio.ConnectionPoint.AnchorConnection += new Anchor.AnchorConnectionEventHandler(this.ConnectionPoint_LeftButtonDown);
                }
            }

            // Sets the disconnected colour and base texts that HWConnectedEventHandler later
            // appends to.
            HWRemovedEventHandler();
            StartDelaySelector.ItemsSource = DelayStrings;
            // Index 4 is "1000" in DelayStrings.
            StartDelaySelector.SelectedIndex = 4;
        }

        /// <summary>
        /// Recomputes every anchor centre relative to the parent; skipped when the parent is not a
        /// Visual, since there is nothing to measure against.
        /// </summary>
        public override void UpdateConnectionPoints()
        {
            if (this.Parent is Visual)
            {
                foreach(List<GPIO> list in GPIOLines)
                {
                    foreach (GPIO gpioLine in list)
                    {
                        gpioLine.ConnectionPoint.UpdateCenterRelativeTo(this.Parent as Visual);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search over all groups by connection-point number; a number this block does not
        /// own, such as 37 or higher, gives null.
        /// </summary>
        public override ConnectionNode GetAnchorConnectionNode(int AnchorNumber)
        {
            foreach (List<GPIO> list in GPIOLines)
            {
                foreach (GPIO gpioLine in list)
                {
                    if (gpioLine.ConnectionPoint.Number == AnchorNumber)
                    {
                        // The node takes the row's current centre and anchor type, so it reflects
                        // the function selected at the moment of the call.
                        return new ConnectionNode(this.FullName, AnchorNumber, gpioLine.ConnectionPoint.RelativeCenter, gpioLine.ConnectionPoint.Type);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Marks anchors that may not take part in a connection drawn from Node. Only connectable
        /// rows are examined, so not-active rows and a disabled pixel row keep their flag as it
        /// was. Flags are only set here; DiscardAnchorFilter clears them.
        /// </summary>
        public override void ApplyAnchorFilter(ConnectionNode Node)
        {
            // Node on another block: only rows whose required peer type equals Node's type stay
            // available, so a row set to a button accepts only a node of type FromKeyToController.
            if (this.FullName != Node.BlockName)
            {
                for (int j = 0; j < GPIO_GROUPS_COUNT; j++)
                {
                    for (int i = 0; i < GPIOLines[j].Count; i++)
                    {
                        if (GPIOLines[j][i].IsConnectable) // We filter out only actual GPIOs
                        {
                            if (Node.AnchorType != CorrespondingAnchors[j][i])
                            {
                                GPIOLines[j][i].ConnectionPoint.IsFilteredOut = true;
                            }
                        }
                    }
                }
            }
            else
            {
                // Node on this block: every other connectable row is filtered out, leaving only
                // the anchor the drag started from.
                for (int j = 0; j < GPIO_GROUPS_COUNT; j++)
                {
                    for (int i = 0; i < GPIOLines[j].Count; i++)
                    {
                        if (GPIOLines[j][i].IsConnectable) // We filter out only actual GPIOs
                        {
                            if (Node.AnchorNumber != GPIOLines[j][i].ConnectionPoint.Number)
                            {
                                GPIOLines[j][i].ConnectionPoint.IsFilteredOut = true;
                            }
                        }
                    }
                }
            }
        }

        public override void DiscardAnchorFilter()
        {
            // Clears the flag on every row of every group, connectable or not.
            for (int j = 0; j < GPIO_GROUPS_COUNT; j++)
            {
                for (int i = 0; i < GPIOLines[j].Count; i++)
                {
                    if (GPIOLines[j][i].ConnectionPoint.IsFilteredOut)
                    {
                        GPIOLines[j][i].ConnectionPoint.IsFilteredOut = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the selected function index of every selectable row, placed by connection-point
        /// number: 36 slots, so slot 32 is the I2C GPIO interface and slot 35 the SPI DSP
        /// interface. The pixel row is not included.
        /// </summary>
        public List<int> GetGPIOFunctions()
        {
            List<int> FuncList = new List<int>();
            // Length is the sum of the three group counts, 36, and every slot is then overwritten,
            // because numbers 0 to 35 belong to exactly these rows.
            for (int i = 0; i < GPIOLines[GPIOS_GROUP_INDEX].Count + GPIOLines[GPIOI_GROUP_INDEX].Count + GPIOLines[DSPI_GROUP_INDEX].Count; i++)
            {
                FuncList.Add(0);
            }

            foreach (GPIO gpio in GPIOLines[GPIOS_GROUP_INDEX])
            {
                // Indexing by connection-point number rather than list position keeps the layout
                // of the returned list independent of the group order.
                FuncList[gpio.ConnectionPoint.Number] = gpio.Function.SelectedIndex;
            }

            foreach (GPIO gpio in GPIOLines[GPIOI_GROUP_INDEX])
            {
                FuncList[gpio.ConnectionPoint.Number] = gpio.Function.SelectedIndex;
            }

            foreach (GPIO gpio in GPIOLines[DSPI_GROUP_INDEX])
            {
                FuncList[gpio.ConnectionPoint.Number] = gpio.Function.SelectedIndex;
            }
            return FuncList;
        }

        /// <summary>
        /// Restores selections from a list laid out like the one GetGPIOFunctions returns, so it
        /// needs at least 36 entries. GPIO rows are set before interface rows, so when an interface
        /// handler runs for an active interface it forces its claimed lines over the values just
        /// restored.
        /// </summary>
        public void SetGPIOFunctions(List<int> FuncList)
        {
            foreach (GPIO gpio in GPIOLines[GPIOS_GROUP_INDEX])
            {
                gpio.Function.SelectedIndex = FuncList[gpio.ConnectionPoint.Number];
            }
            foreach (GPIO gpio in GPIOLines[GPIOI_GROUP_INDEX])
            {
                gpio.Function.SelectedIndex = FuncList[gpio.ConnectionPoint.Number];
            }

            foreach (GPIO gpio in GPIOLines[DSPI_GROUP_INDEX])
            {
                gpio.Function.SelectedIndex = FuncList[gpio.ConnectionPoint.Number];
            }
        }

        /// <summary>
        /// Flags GPIO lines whose selected function is a button, switch, ADC, an encoder entry
        /// without the B marker, or a PM-button entry without the M marker. Encoder and PM-button
        /// entries are recognised by substring search in their resource texts, so those texts must
        /// keep containing GPIO_ENCODER or GPIO_PMBUTTON and, for B and M lines, ENCODER_B_LINE or
        /// PMBUTTON_M_LINE.
        /// </summary>
        public bool[] GetRegulationGPIO()
        {
            bool[] FuncList = new bool[GPIOS_GROUP_GPIO_COUNT]; // only GPIO lines are important
            
            for (int i = 0; i < GPIOS_GROUP_GPIO_COUNT; i++)
            {
                int Index = GPIOLines[GPIOS_GROUP_INDEX][i].Function.SelectedIndex;
                string f = GPIO_Functions[i][Index];
                if ( (f == GPIO_BUTTON) ||
                     (f == GPIO_SWITCH) ||
                     (f == GPIO_ADC) ||
                     ((f.IndexOf(GPIO_ENCODER) != -1) && (f.IndexOf(ENCODER_B_LINE) == -1)) ||
                     ((f.IndexOf(GPIO_PMBUTTON) != -1) && (f.IndexOf(PMBUTTON_M_LINE) == -1))
                   )
                {
                    FuncList[i] = true;
                }
                else
                {
                    FuncList[i] = false;
                }
            }
                return FuncList;
        }

        /// <summary>
        /// Maps a connection-point number to an interface number: 32 and 33, the GPIO interface
        /// rows, give 1; every other number, DSP interface rows 34 and 35 included, gives 0.
        /// </summary>
        public byte GetInterfaceNum(byte GpioNum)
        {
            byte InterfaceNumber = 0;
            if ((GpioNum == GPIOS_GROUP_GPIO_COUNT) || (GpioNum == GPIOS_GROUP_GPIO_COUNT + 1))
            {
                InterfaceNumber = 1;
            }
            return InterfaceNumber;
        }

        public void SetBootGpios(Int32 BootType, Int32 BootGpioCount)
        {
        }

        /// <summary>
        /// Reads the timer pair for the selected delay from the parallel tables; the selector must
        /// hold an index from 0 to 7, because -1 would throw.
        /// </summary>
        public void GetStartDelay(out int TimPSC, out int TimARR)
        {
            TimPSC = DelayPSC[StartDelaySelector.SelectedIndex];
            TimARR = DelayARR[StartDelaySelector.SelectedIndex];
        }

        public void GetStartDelayParams(out bool IsDelayActive, out int DelayIndex)
        {
            DelayIndex = StartDelaySelector.SelectedIndex;
            // IsChecked is a nullable bool, so only an explicit true counts as active; unchecked
            // and indeterminate both give false.
            if(StartDelayCheck.IsChecked == true)
            {
                IsDelayActive = true;
            }
            else
            {
                IsDelayActive = false;
            }
        }
        /// <summary>
        /// No range check here; DelayIndex must fit DelayStrings for GetStartDelay to succeed
        /// later.
        /// </summary>
        public void SetStartDelayParams(bool IsDelayActive, Int32 DelayIndex)
        {
            StartDelaySelector.SelectedIndex = DelayIndex;
            StartDelayCheck.IsChecked = IsDelayActive;
        }

        /// <summary>
        /// Handles a packet reporting connected hardware; it must hold at least 12 bytes, since
        /// bytes 3 to 7 and 11 are read.
        /// </summary>
        public void HWConnectedEventHandler(ref byte[] USBPacket)
        {
            // A packet with another ID in byte 3 belongs to another block type and leaves this one
            // untouched.
            if (USBPacket[3] != Reflex_3_0_ID)
            {
                return;
            }
            else
            {
                Ishwconnected = true;
                BlockName.Background = Brushes.LightGreen;
                // Version text is byte 4, byte 5, then a 16-bit number with byte 6 high and byte 7
                // low: bytes 2, 1, 0x01, 0x02 give FirmwareWord followed by "2.1.258".
                string FW = FirmwareWord + USBPacket[4].ToString() + '.' + USBPacket[5].ToString() + '.' + ((USBPacket[6] << 8) | USBPacket[7]).ToString();
                Firmware.Text = FW;

                // Indicate Memory Chip Mark.
                if (USBPacket[11] == 1)
                {
                    // Appends to the current text, which HWRemovedEventHandler sets to MemoryChip;
                    // byte 11 equal to 1 counts as detected, any other value as not detected.
                    MemorySize.Text = MemorySize.Text + MemoryDetected;
                }
                else
                {
                    MemorySize.Text = MemorySize.Text + MemoryNotDetected;
                }
            }
        }

        /// <summary>
        /// Returns the status area to the disconnected colour and base texts and clears the
        /// connected flag.
        /// </summary>
        public void HWRemovedEventHandler()
        {
            Ishwconnected = false;
            BlockName.Background = Brushes.Orange;
            Firmware.Text = FirmwareWord;
            MemorySize.Text = MemoryChip;
        }

        void SetPixelConnectivity()
        {
            if (PixelSettings.IsEnabled == true)
            {
                GPIOLines[PIXEL_GROUP_INDEX][0].IsConnectable = true;
            }
            else
            {
                GPIOLines[PIXEL_GROUP_INDEX][0].IsConnectable = false;
            }

            if (PixelSettings.IsEnabled == true)
            {
                GPIOLines[GPIOS_GROUP_INDEX][PIXEL_GPIO_NUM].Function.SelectedIndex = 0; //NOT_ACTIVE
                GPIOLines[GPIOS_GROUP_INDEX][PIXEL_GPIO_NUM].IsActive = false;
            }
            else
            {
                GPIOLines[GPIOS_GROUP_INDEX][PIXEL_GPIO_NUM].IsActive = true;
            }
        }

        /// <summary>
        /// Only assignment runs SetPixelConnectivity; changing a member of the object the getter
        /// returns leaves the rows as they were.
        /// </summary>
        public PixelModule PixelSettings
        {
            get { return _PixelSettings; }
            set
            {
                _PixelSettings = value;
                SetPixelConnectivity();
            }
        }

        public CEC CECSettings
        {
            get { return null; }
            set
            {
            }
        }

        /// <summary>
        /// Assignment runs SetOptionsGpioActivity, which reserves or releases the option lines;
        /// changing the returned object in place does not.
        /// </summary>
        public ControllerOptions Options
        {
            get { return CtrlOptions; }
            set
            {
                CtrlOptions = value;
                SetOptionsGpioActivity();
            }
        }

        /// <summary>
        /// Each enabled option resets its reserved lines to not active, index 0 on every row, and
        /// disables them; each disabled option re-enables its lines without changing their
        /// selection. The option line sets do not overlap, so the order of the blocks below does
        /// not change the result.
        /// </summary>
        private void SetOptionsGpioActivity()
        {
            if (Options.IsGenSelectionEnabled == true)
            {
                GPIOLines[GPIOS_GROUP_INDEX][GEN_SEL_GPIO_NUM].Function.SelectedIndex = 0;
                GPIOLines[GPIOS_GROUP_INDEX][GEN_SEL_GPIO_NUM].IsActive = false;
            }
            else
            {
                GPIOLines[GPIOS_GROUP_INDEX][GEN_SEL_GPIO_NUM].IsActive = true;
            }



            // IsFreqIndicationEnabled takes three lines, 7, 8 and 9.
            if (Options.IsFreqIndicationEnabled == true)
            {
                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_1].Function.SelectedIndex = 0;
                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_1].IsActive = false;

                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_2].Function.SelectedIndex = 0;
                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_2].IsActive = false;

                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_3].Function.SelectedIndex = 0;
                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_3].IsActive = false;
            }
            else
            {
                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_1].IsActive = true;
                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_2].IsActive = true;
                GPIOLines[GPIOS_GROUP_INDEX][FREQ_GPIO_NUM_3].IsActive = true;
            }



            if (Options.IsResIndicationEnabled == true)
            {
                GPIOLines[GPIOS_GROUP_INDEX][RES_GPIO_NUM_1].Function.SelectedIndex = 0;
                GPIOLines[GPIOS_GROUP_INDEX][RES_GPIO_NUM_1].IsActive = false;

                GPIOLines[GPIOS_GROUP_INDEX][RES_GPIO_NUM_2].Function.SelectedIndex = 0;
                GPIOLines[GPIOS_GROUP_INDEX][RES_GPIO_NUM_2].IsActive = false;
            }
            else
            {
                GPIOLines[GPIOS_GROUP_INDEX][RES_GPIO_NUM_1].IsActive = true;
                GPIOLines[GPIOS_GROUP_INDEX][RES_GPIO_NUM_2].IsActive = true;
            }



            if (Options.IsPwrKeyEnabled == true)
            {
                GPIOLines[GPIOS_GROUP_INDEX][PWR_EVENT_GPIO_NUM].Function.SelectedIndex = 0;
                GPIOLines[GPIOS_GROUP_INDEX][PWR_EVENT_GPIO_NUM].IsActive = false;

                GPIOLines[GPIOS_GROUP_INDEX][RELAY_GPIO_NUM].Function.SelectedIndex = 0;
                GPIOLines[GPIOS_GROUP_INDEX][RELAY_GPIO_NUM].IsActive = false;
            }
            else
            {
                GPIOLines[GPIOS_GROUP_INDEX][PWR_EVENT_GPIO_NUM].IsActive = true;
                GPIOLines[GPIOS_GROUP_INDEX][RELAY_GPIO_NUM].IsActive = true;
            }



            if (Options.IsFixProjectEnabled == true)
            {
                GPIOLines[GPIOS_GROUP_INDEX][FIX_PROJ_GPIO_NUM].Function.SelectedIndex = 0; //NOT_ACTIVE
                GPIOLines[GPIOS_GROUP_INDEX][FIX_PROJ_GPIO_NUM].IsActive = false;
            }
            else
            {
                GPIOLines[GPIOS_GROUP_INDEX][FIX_PROJ_GPIO_NUM].IsActive = true;
            }
        }

        private void GPIOFunction_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            int GpioNum;
            if (Int32.TryParse(GPIOTitle, out GpioNum))
            {
                LineFunction_Changed(GPIOLines[GPIOS_GROUP_INDEX][GpioNum], NewFunctionIndex);
                GPIOLines[GPIOS_GROUP_INDEX][GpioNum].ConnectionPoint.Type = GPIOAnchor[GpioNum][NewFunctionIndex];
                CorrespondingAnchors[GPIOS_GROUP_INDEX][GpioNum] = GPIOCorrespondingAnchor[GpioNum][NewFunctionIndex];
            }
        }

        /// <summary>
        /// Finds the interface by its title in GPIOInterface_Titles, and an unknown title is
        /// ignored. Besides updating the interface row's anchors, it claims or releases the GPIO
        /// lines listed in GPIOInterface_Lines.
        /// </summary>
        private void GPIOInterfaceFunction_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            int InterfaceNum = Array.IndexOf(GPIOInterface_Titles, GPIOTitle);
            if (InterfaceNum != -1)
            {
                LineFunction_Changed(GPIOLines[GPIOI_GROUP_INDEX][InterfaceNum], NewFunctionIndex);

                GPIOLines[GPIOI_GROUP_INDEX][InterfaceNum].ConnectionPoint.Type = GPIOInterfaceAnchor[InterfaceNum][NewFunctionIndex];
                CorrespondingAnchors[GPIOI_GROUP_INDEX][InterfaceNum] = GPIOInterfaceCorrespondingAnchor[InterfaceNum][NewFunctionIndex];

                if (NewFunctionIndex != 0)
                {
                    foreach (int ind in GPIOInterface_Lines[InterfaceNum])
                    {
                        GPIOLines[GPIOS_GROUP_INDEX][ind].FunctionChanged -= new GPIO.FunctionChangedEventHandler(GPIOFunction_Changed);
                        GPIOLines[GPIOS_GROUP_INDEX][ind].Function.SelectedIndex = GPIOInterface_FunctionIndex[InterfaceNum];
                        GPIOLines[GPIOS_GROUP_INDEX][ind].IsActive = false;
                    }
                }
                else
                {
                    // Releasing: the handler is re-attached before the reset to 0, so if GPIO
                    // raises FunctionChanged for that change the reset goes through
                    // GPIOFunction_Changed and the line's anchors return to their not-active
                    // entries.
                    foreach (int ind in GPIOInterface_Lines[InterfaceNum])
                    {
                        GPIOLines[GPIOS_GROUP_INDEX][ind].FunctionChanged += new GPIO.FunctionChangedEventHandler(GPIOFunction_Changed);
                        GPIOLines[GPIOS_GROUP_INDEX][ind].IsActive = true;
                        GPIOLines[GPIOS_GROUP_INDEX][ind].Function.SelectedIndex = 0; //NOT_ACTIVE Function
                    }
                }
            }
        }

        /// <summary>
        /// DSP interface rows only update their own anchors; unlike GPIO interfaces they claim no
        /// GPIO lines.
        /// </summary>
        private void DSPInterfaceFunction_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            int InterfaceNum = Array.IndexOf(DSPInterface_Titles, GPIOTitle);
            if (InterfaceNum != -1)
            {
                LineFunction_Changed(GPIOLines[DSPI_GROUP_INDEX][InterfaceNum], NewFunctionIndex);

                GPIOLines[DSPI_GROUP_INDEX][InterfaceNum].ConnectionPoint.Type = InterfaceAnchor[InterfaceNum][NewFunctionIndex];
                CorrespondingAnchors[DSPI_GROUP_INDEX][InterfaceNum] = InterfaceCorrespondingAnchor[InterfaceNum][NewFunctionIndex];
            }
        }

        /// <summary>
        /// Index 0 is not active in every list these rows use, so only that index makes a row
        /// unconnectable and any other index makes it connectable.
        /// </summary>
        private void LineFunction_Changed(GPIO Line, Int32 NewFunctionIndex)
        {
            if (NewFunctionIndex == 0)
            {
                Line.IsConnectable = false;
            }
            else
            {
                Line.IsConnectable = true;
            }
        }

        /// <summary>
        /// Removes the anchor-connection subscriptions that the constructor added to every row in
        /// all groups.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (List<GPIO> list in GPIOLines)
                {
                    foreach (GPIO gpio in list)
                    {
                        gpio.ConnectionPoint.AnchorConnection -= this.ConnectionPoint_LeftButtonDown;
                    }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Opens the pixel dialog on the current settings; on OK the result is assigned through
        /// PixelSettings so SetPixelConnectivity updates the rows, and on cancel nothing changes.
        /// </summary>
        private void EditPixelModule_Click(object sender, RoutedEventArgs e)
        {
            PixelModuleSettings PModSettings = new PixelModuleSettings(PixelSettings);
            if (PModSettings.ShowDialog() == true)
            {
                PixelSettings = PModSettings.Settings;
            }
        }

        private void CECButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is given the GPIO line count, 32.
            CECModuleSettings CECSettings = new CECModuleSettings(this.CECSettings, GPIOLines[GPIOS_GROUP_INDEX].Count);
            if (CECSettings.ShowDialog() == true)
            {
                this.CECSettings = CECSettings.Settings;
            }
        }

        /// <summary>
        /// Opens the options dialog with the current options and OPTIONS_MASK; on OK the result is
        /// assigned through Options, so SetOptionsGpioActivity reserves or releases the affected
        /// lines.
        /// </summary>
        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            ControllerOptionSettings OptSettings = new ControllerOptionSettings(Options, OPTIONS_MASK);
            if (OptSettings.ShowDialog() == true)
            {
                Options = OptSettings.Settings;
            }
        }
    }
}
