/*
 * Models a controller block on the schema canvas whose behaviour depends on its module type: the
 * RDC2 module, the L433 streamer, and every other type, which gets the F042 streamer ID. The
 * constructor builds 23 connection lines in four groups: 16 GPIO pins, three GPIO bus lines, three
 * DSP interface lines and one pixel output. Each line's combo-box index selects its anchor type
 * from tables kept in parallel with the function tables. The *_Changed handlers update
 * connectability and anchors, and lock or release pins that buses, touch, pixel, CEC, boot and
 * stream features claim. The canvas calls the filter methods while a wire is drawn, saved projects
 * use the Get/Set methods, and USB events drive the hardware status fields.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace ChipStudio
{
    public partial class SchemaBlock_RDC2_0051Rev2 : SchemaBlock, ISchemaController
    {
        /// <summary>
        /// Module-type names and core IDs come from application resources. They are read once, when
        /// the type is first used, so every key must exist by then; WPF's FindResource throws when
        /// a key is missing. The module-type strings are compared with ModuleType throughout the
        /// class to pick tables and enable lines.
        /// </summary>
        private static readonly string RDC2_0051Rev2_Module = (string)Application.Current.FindResource("RDC2_0051Rev2_Module");
        private static readonly string Streamer_F042_ADAU = (string)Application.Current.FindResource("Streamer_F042_ADAU");
        private static readonly string Streamer_F042_PCM = (string)Application.Current.FindResource("Streamer_F042_PCM");
        private static readonly string Streamer_L433_Module = (string)Application.Current.FindResource("Streamer_L433_Module");
        /// <summary>
        /// Core IDs are compared with byte 3 of incoming USB packets in HWConnectedEventHandler;
        /// the cast requires the resource to be stored as a byte.
        /// </summary>
        private static readonly byte RDC2_0051Rev2_ID = (byte)Application.Current.FindResource("RDC2_0051Rev2_ID");
        private static readonly byte Streamer_L433_ID = (byte)Application.Current.FindResource("Streamer_L433_ID");
        private static readonly byte Streamer_F042_ID = (byte)Application.Current.FindResource("Streamer_F042_ID");

        /// <summary>
        /// Function labels shown in the GPIO combo boxes. GetRegulationGPIO and
        /// GPIOFunction_Changed compare them by equality or by substring, so their resource texts
        /// decide which functions count as regulation or touch lines.
        /// </summary>
        private static readonly string GPIO_NOT_ACTIVE = (string)Application.Current.FindResource("GPIO_NOT_ACTIVE");
        private static readonly string GPIO_ACTIVE = (string)Application.Current.FindResource("GPIO_ACTIVE");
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
        /// These four are substrings, not whole labels. GetRegulationGPIO tests whether a label
        /// contains GPIO_ENCODER or GPIO_PMBUTTON and does not contain the matching B/M marker.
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
        private static readonly string GPIO_PMBUTTON = (string)Application.Current.FindResource("GPIO_PMBUTTON");
        private static readonly string GPIO_TOUCH = (string)Application.Current.FindResource("GPIO_TOUCH");
        private static readonly string GPIO_MUTE_OUT = (string)Application.Current.FindResource("GPIO_MUTE_OUT");
        private static readonly string PMBUTTON_M_LINE = (string)Application.Current.FindResource("PMBUTTON_M_LINE");
        private static readonly string GPIO_PIXEL_LED = (string)Application.Current.FindResource("GPIO_PIXEL_LED");

        /// <summary>
        /// Prefixes for the status texts. HWConnectedEventHandler appends to them, and
        /// HWRemovedEventHandler restores them.
        /// </summary>
        private static readonly string FirmwareWord = (string)Application.Current.FindResource("FirmwareWord");
        private static readonly string MemoryChip = (string)Application.Current.FindResource("MemoryChip");
        private static readonly string MemoryNotDetected = (string)Application.Current.FindResource("MemoryNotDetected");

        /// <summary>
        /// Index 0 in every function and anchor table is the "not active" entry. Resetting a line
        /// to this index always selects GPIO_NOT_ACTIVE with an EMPTY anchor.
        /// </summary>
        private const int GPIO_NOT_ACTIVE_STRING_INDEX = 0;
        /// <summary>
        /// Widths passed to each GPIO line for its function and title columns; pixel lines use a
        /// literal 40 instead.
        /// </summary>
        private const int GPIO_FUNCTION_LENGTH = 70;
        private const int GPIO_TITLE_LENGTH = 10;
        private const int INTERFACE_TITLE_LENGTH = 20;
        private const int GPIOS_GROUP_GPIO_COUNT = 16;
        private const int GPIOI_GROUP_GPIO_COUNT = 3;
        private const int DSPI_GROUP_GPIO_COUNT = 3;
        private const int PIXEL_GROUP_GPIO_COUNT = 1;
        /// <summary>
        /// Count of groups read by GetGPIOFunctions; it stops before the pixel group, so pixel
        /// lines are never saved as functions.
        /// </summary>
        private const int F042_GPIO_GROUPS_COUNT = 3;
        /// <summary>
        /// Positions inside the DSP interface group, in the same order as DSPInterface_Titles.
        /// </summary>
        private const int DSPI_I2C_INDEX = 0;
        private const int DSPI_SPI_INDEX = 1;
        private const int DSPI_SPI_CS_INDEX = 2;
        /// <summary>
        /// Group positions inside GPIOLines and CorrespondingAnchors; the constructor fills the
        /// groups in this order.
        /// </summary>
        private const int GPIOS_GROUP_INDEX = 0;
        private const int GPIOI_GROUP_INDEX = 1;
        private const int DSPI_GROUP_INDEX = 2;
        /// <summary>
        /// Number of groups actually allocated; the constructor uses it for every module type.
        /// </summary>
        private const int L433_GPIO_GROUPS_COUNT = 4;
        private const int PIXEL_GROUP_INDEX = 3;
        /// <summary>
        /// GPIO pins claimed by features: pin 7 is reset and locked while CEC is enabled, and pin
        /// 10 while the pixel output is enabled (except on L433).
        /// </summary>
        private const int CEC_GPIO_NUM = 7;
        private const int PIXEL_GPIO_NUM = 10;
        /// <summary>
        /// Exposed through MemoryPageSize for every module type.
        /// </summary>
        private const UInt16 ICPageSize = 256;

        private static readonly string Interace_I2C = (string)Application.Current.FindResource("Interace_I2C");
        private static readonly string Interace_SPI = (string)Application.Current.FindResource("Interace_SPI");
        private static readonly string Interace_CS = (string)Application.Current.FindResource("Interace_CS");

        /// <summary>
        /// One row per GPIO pin, indexed by pin number, with rows of different lengths (7 to 10
        /// entries). A pin's combo-box index selects from its row, and the same index is used in
        /// GPIOAnchor and GPIOCorrespondingAnchor, so all three tables must stay aligned column by
        /// column. For example, pin 5 index 6 is GPIO_MUTE_OUT, and both anchor rows hold EMPTY
        /// there.
        /// </summary>
        private static readonly string[][] GPIO_Functions = new string[][]
        {
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, "I2C1_DATA", GPIO_CHIP_SELECT, GPIO_ENCODER_0A, GPIO_PMBUTTON_0P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, "I2C1_SCL", GPIO_CHIP_SELECT, GPIO_ENCODER_0B, GPIO_PMBUTTON_0M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_1A, GPIO_PMBUTTON_1P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_1B, GPIO_PMBUTTON_1M, GPIO_TOUCH},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_2A, GPIO_PMBUTTON_2P, GPIO_TOUCH},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_MUTE_OUT, GPIO_ENCODER_2B, GPIO_PMBUTTON_2M, GPIO_TOUCH},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, "RESET_OUT", GPIO_ENCODER_3A, GPIO_PMBUTTON_3P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_SPI_SCK, GPIO_LED, GPIO_ENCODER_3B, GPIO_PMBUTTON_3M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_SPI_MISO, GPIO_LED, GPIO_ENCODER_4A, GPIO_PMBUTTON_4P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_SPI_MOSI, GPIO_LED, GPIO_ENCODER_4B, GPIO_PMBUTTON_4M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_5A, GPIO_PMBUTTON_5P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_5B, GPIO_PMBUTTON_5M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_I2C2_SCL, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_6A, GPIO_PMBUTTON_6P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_I2C2_DATA, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_6B, GPIO_PMBUTTON_6M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_7A, GPIO_PMBUTTON_7P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_7B, GPIO_PMBUTTON_7M}
        };

        /// <summary>
        /// Used for the L433 streamer. It matches GPIO_Functions except that rows 3, 4 and 5 have
        /// no GPIO_TOUCH entry, so their extra trailing anchor entries are never selected on that
        /// module.
        /// </summary>
        private static readonly string[][] GPIO_Functions_Streamer_L433 = new string[][]
        {
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, "I2C1_DATA", GPIO_CHIP_SELECT, GPIO_ENCODER_0A, GPIO_PMBUTTON_0P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, "I2C1_SCL", GPIO_CHIP_SELECT, GPIO_ENCODER_0B, GPIO_PMBUTTON_0M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_1A, GPIO_PMBUTTON_1P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_1B, GPIO_PMBUTTON_1M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_2A, GPIO_PMBUTTON_2P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_MUTE_OUT, GPIO_ENCODER_2B, GPIO_PMBUTTON_2M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, "RESET_OUT", GPIO_ENCODER_3A, GPIO_PMBUTTON_3P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_SPI_SCK, GPIO_LED, GPIO_ENCODER_3B, GPIO_PMBUTTON_3M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_SPI_MISO, GPIO_LED, GPIO_ENCODER_4A, GPIO_PMBUTTON_4P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_SPI_MOSI, GPIO_LED, GPIO_ENCODER_4B, GPIO_PMBUTTON_4M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_5A, GPIO_PMBUTTON_5P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_ADC, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_5B, GPIO_PMBUTTON_5M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_I2C2_SCL, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_6A, GPIO_PMBUTTON_6P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_I2C2_DATA, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_6B, GPIO_PMBUTTON_6M},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_7A, GPIO_PMBUTTON_7P},
            new string [] {GPIO_NOT_ACTIVE, GPIO_BUTTON, GPIO_SWITCH, GPIO_CHIP_SELECT, GPIO_LED, GPIO_ENCODER_7B, GPIO_PMBUTTON_7M}
        };
        /// <summary>
        /// Two-entry list used by the bus and DSP interface lines: index 0 is inactive and index 1
        /// is active, matching the two columns of the interface anchor tables.
        /// </summary>
        private static readonly string[] GPIO_Activity = new string[] { GPIO_NOT_ACTIVE, GPIO_ACTIVE };

        /// <summary>
        /// Titles double as lookup keys: GPIOInterfaceFunction_Changed and
        /// DSPInterfaceFunction_Changed find a line's position by searching these arrays for the
        /// title the event reports. Titles within an array must therefore be unique.
        /// </summary>
        private static readonly string[] GPIOInterface_Titles = new string[] { "I2C1", "I2C2", Interace_SPI };
        private static readonly string[] DSPInterface_Titles = new string[] { Interace_I2C, Interace_SPI, Interace_CS };
        /// <summary>
        /// RGB/RGBW choices for the pixel module; nothing else in this class reads them.
        /// </summary>
        private static readonly string[] Pixel_Types = new string[] { "RGB", "RGBW" };
        /// <summary>
        /// GPIO pins owned by each GPIO bus line, in GPIOInterface_Titles order: I2C1 takes pins 0
        /// and 1, I2C2 pins 12 and 13, and SPI pins 7, 8 and 9.
        /// </summary>
        private static readonly int[][] GPIOInterface_Lines = new int[][]
        {
            new int[] {0,1}, new int[] {12,13}, new int[] {7,8,9}
        };
        /// <summary>
        /// Function index forced onto each owned pin when its bus is enabled. Index 3 picks the
        /// I2C1/I2C2 data and clock labels in rows 0, 1, 12 and 13, and index 4 picks SCK/MISO/MOSI
        /// in rows 7 to 9.
        /// </summary>
        private static readonly int[] GPIOInterface_FunctionIndex = new int[] { 3, 3, 4 };
        /// <summary>
        /// Pins released for boot lines, taken from the front: a boot count of 3 locks pins 15, 14
        /// and 11. SetBootGpios indexes this array directly, so the count must not exceed six.
        /// </summary>
        private static readonly int[] BOOT_GPIONumbers = new int[] { 15, 14, 11, 10, 2, 12 };

        /// <summary>
        /// Anchor type this block exposes for each pin and function, indexed like GPIO_Functions.
        /// Bus-owned functions (the I2C and SPI columns) map to EMPTY, so such pins offer no wire
        /// type of their own.
        /// </summary>
        private static readonly Anchor.Anchors[][] GPIOAnchor = new Anchor.Anchors[][]
        {
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.EMPTY,                 Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToEncoderA, Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.EMPTY,                 Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToEncoderB, Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderA, Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderB, Anchor.Anchors.FromControllerToPMButtonM, Anchor.Anchors.FromControllerToKey},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderA, Anchor.Anchors.FromControllerToPMButtonP, Anchor.Anchors.FromControllerToKey},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.EMPTY,                    Anchor.Anchors.FromControllerToEncoderB, Anchor.Anchors.FromControllerToPMButtonM, Anchor.Anchors.FromControllerToKey},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.EMPTY,                    Anchor.Anchors.FromControllerToEncoderA, Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.EMPTY,                Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderB, Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.EMPTY,                Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderA, Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.EMPTY,                Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderB, Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderA, Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromADCToPOT,        Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderB, Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.EMPTY,             Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderA, Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.EMPTY,             Anchor.Anchors.FromMasterToSlave_CS, Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderB, Anchor.Anchors.FromControllerToPMButtonM},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromMasterToSlave_CS,     Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderA, Anchor.Anchors.FromControllerToPMButtonP},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromControllerToKey, Anchor.Anchors.FromControllerToSwitch, Anchor.Anchors.FromMasterToSlave_CS,     Anchor.Anchors.FromControllerToLED,     Anchor.Anchors.FromControllerToEncoderB,   Anchor.Anchors.FromControllerToPMButtonM}
        };

        /// <summary>
        /// Anchor type a wire's other end must have for each pin and function; ApplyAnchorFilter
        /// compares a dragged node's type against these entries. The table mirrors GPIOAnchor entry
        /// for entry with the direction reversed.
        /// </summary>
        private static readonly Anchor.Anchors[][] GPIOCorrespondingAnchor = new Anchor.Anchors[][]
        {
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.EMPTY,               Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromEncoderAToController, Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.EMPTY,               Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromEncoderBToController, Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController,Anchor.Anchors.FromEncoderAToController, Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController,Anchor.Anchors.FromEncoderBToController, Anchor.Anchors.FromPMButtonMToController, Anchor.Anchors.FromKeyToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController,Anchor.Anchors.FromEncoderAToController, Anchor.Anchors.FromPMButtonPToController, Anchor.Anchors.FromKeyToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController, Anchor.Anchors.EMPTY,               Anchor.Anchors.FromEncoderBToController, Anchor.Anchors.FromPMButtonMToController, Anchor.Anchors.FromKeyToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController, Anchor.Anchors.EMPTY,               Anchor.Anchors.FromEncoderAToController, Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.EMPTY,               Anchor.Anchors.FromLEDToController, Anchor.Anchors.FromEncoderBToController, Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.EMPTY,               Anchor.Anchors.FromLEDToController, Anchor.Anchors.FromEncoderAToController, Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.EMPTY,               Anchor.Anchors.FromLEDToController, Anchor.Anchors.FromEncoderBToController, Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController, Anchor.Anchors.FromEncoderAToController, Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromPOTToADC,      Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController, Anchor.Anchors.FromEncoderBToController, Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.EMPTY,         Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController,Anchor.Anchors.FromEncoderAToController, Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.EMPTY,         Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController,Anchor.Anchors.FromEncoderBToController, Anchor.Anchors.FromPMButtonMToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController,Anchor.Anchors.FromEncoderAToController, Anchor.Anchors.FromPMButtonPToController},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromKeyToController, Anchor.Anchors.FromSwitchToController, Anchor.Anchors.FromSlaveToMaster_CS, Anchor.Anchors.FromLEDToController,Anchor.Anchors.FromEncoderBToController, Anchor.Anchors.FromPMButtonMToController}

        };

        /// <summary>
        /// Anchors for the three GPIO bus lines: column 0 for inactive and column 1 for active,
        /// with I2C1 and I2C2 both exposing an I2C master anchor.
        /// </summary>
        private static readonly Anchor.Anchors[][] GPIOInterfaceAnchor = new Anchor.Anchors[][]
        {
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromMasterToSlave_I2C},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromMasterToSlave_I2C},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY,   Anchor.Anchors.FromMasterToSlave_SPI}
        };


        /// <summary>
        /// Anchors for the DSP interface lines, in DSPInterface_Titles order; an active line
        /// becomes an I2C, SPI or chip-select master anchor.
        /// </summary>
        private static readonly Anchor.Anchors[][] InterfaceAnchor = new Anchor.Anchors[][]
        {
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromMasterToSlave_I2C},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromMasterToSlave_SPI},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromMasterToSlave_CS}
        };

        /// <summary>
        /// The pixel line's anchor never changes; only its IsConnectable flag, set by
        /// SetPixelConnectivity, controls whether it can be wired.
        /// </summary>
        private static readonly Anchor.Anchors PixelAnchor = Anchor.Anchors.ToPixel;

        /// <summary>
        /// Remote anchor types that the bus lines accept, indexed like GPIOInterfaceAnchor.
        /// </summary>
        private static readonly Anchor.Anchors[][] GPIOInterfaceCorrespondingAnchor = new Anchor.Anchors[][]
        {
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_I2C},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_I2C},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_SPI}
        };


        /// <summary>
        /// Remote anchor types that the DSP interface lines accept, indexed like InterfaceAnchor.
        /// </summary>
        private static readonly Anchor.Anchors[][] InterfaceCorrespondingAnchor = new Anchor.Anchors[][]
        {
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_I2C},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_SPI},
            new Anchor.Anchors [] {Anchor.Anchors.EMPTY, Anchor.Anchors.FromSlaveToMaster_CS}
        };

        private static readonly Anchor.Anchors PixelCorrespondingAnchor = Anchor.Anchors.FromPixel;

        /// <summary>
        /// Start-delay choices shown in StartDelaySelector; index i here selects entry i of
        /// DelayPSC and DelayARR.
        /// </summary>
        private static readonly string[] DelayStrings = new string[]
        {
            "5", "50", "100", "500", "1000", "1500", "2000", "2500"
        };

        /// <summary>
        /// Timer settings per delay choice. In every entry, (PSC+1)*(ARR+1) equals 48,000 times the
        /// label. For example, "5" gives 600*400 = 240,000, and "1000" gives 6000*8000 =
        /// 48,000,000.
        /// </summary>
        private static readonly int[] DelayPSC = new int[]
        {
            599, 2399, 2399, 5999, 5999, 8999, 11999, 14999
        };

        private static readonly int[] DelayARR = new int[]
        {
            399, 999, 1999, 3999, 7999, 7999, 7999, 7999
        };

        /// <summary>
        /// Pins the F042 streamer types mark inactive in the constructor; all other pins on those
        /// types stay active.
        /// </summary>
        private static readonly int[] STREAMER_CTRL_GPIOS = new int[] { 0, 9, 11, 12, 13, 14, 15 };
        /// <summary>
        /// Pins whose function rows include GPIO_TOUCH. Selecting touch on any of them locks pin 2,
        /// and pin 2 is released only when none of them still selects touch.
        /// </summary>
        private static readonly int[] TOUCH_GPIOS = new int[] { 3, 4, 5 };
        /// <summary>
        /// Pin 2 is reset for the stream LR boot option and for touch. BCLK takes pin 12 together
        /// with the I2C2 bus line.
        /// </summary>
        private const int STREAM_LR_GPIO_INDEX          = 2;
        private const int STREAM_BCLK_GPIO_INDEX        = 12;
        private const int GPIO_INTERFACE_I2C2_INDEX     = 1;
        /// <summary>
        /// Value GetInterfaceNum returns for connection point 17.
        /// </summary>
        private const int TOUCH_CAP_GPIO_NUM = 2;

        /// <summary>
        /// One list per group, parallel to GPIOLines: entry [j][i] is the remote anchor type that
        /// line i of group j currently accepts. It is updated whenever a line's function changes.
        /// </summary>
        private List<Anchor.Anchors>[] CorrespondingAnchors;
        private bool Ishwconnected;
        /// <summary>
        /// Set to four in the constructor and used as the group count by the filter loops.
        /// </summary>
        private int GPIO_GROUPS_COUNT;
        /// <summary>
        /// Public so other code can read the lines directly; group and line order must match the
        /// constants above.
        /// </summary>
        public List<GPIO>[] GPIOLines;

        /// <summary>
        /// Stored settings objects, replaced by the property setters, which also reapply their pin
        /// locks.
        /// </summary>
        private PixelModule _PixelSettings = new PixelModule();
        private CEC _CECSettings = new CEC();


        /// <summary>
        /// Set by HWConnectedEventHandler when a matching packet arrives and cleared by
        /// HWRemovedEventHandler.
        /// </summary>
        public bool IsHWConnected
        {
            get { return Ishwconnected; }
        }

        public ushort MemoryPageSize
        {
            get { return ICPageSize; }
        }

        /// <summary>
        /// Assigned once in the constructor from ModuleType; any type other than RDC2 or L433 gets
        /// the F042 ID.
        /// </summary>
        public override byte CoreID { get; }
        
        /// <summary>
        /// Assigning a new settings object also reapplies the pixel line's connectability and the
        /// pin 10 lock.
        /// </summary>
        public PixelModule PixelSettings 
        {
            get
            {
                return _PixelSettings;
            }
            set
            {
                _PixelSettings = value;
                SetPixelConnectivity();
            }
        }

        /// <summary>
        /// Returns null on the L433 streamer, whose CEC button stays hidden. The setter stores the
        /// value and then applies the pin 7 lock, and that step reads the settings back through
        /// this getter.
        /// </summary>
        public CEC CECSettings
        {
            get
            {
                return (ModuleType != Streamer_L433_Module ? _CECSettings: null) ;
            }
            set
            {
                _CECSettings = value;
                SetCECgpioActivity();
            }
        }

        /// <summary>
        /// The getter always returns null and the setter discards its value.
        /// </summary>
        public ControllerOptions Options
        {
            get
            {
                return null; 
            }
            set { } 
        }


        /// <summary>
        /// The module type decides the core ID, the function table, which pins start inactive and
        /// which lines and panels are disabled or shown. All lines are created before any event
        /// wiring. HWRemovedEventHandler runs at the end to put the status fields in their
        /// disconnected state.
        /// </summary>
        public SchemaBlock_RDC2_0051Rev2(string moduletype, SchemaBlockTypes blocktype)
        {
            InitializeComponent();
	        this.DataContext = this;
            ModuleType = moduletype;
            BlockType = blocktype;
            if (ModuleType == RDC2_0051Rev2_Module)
                CoreID = RDC2_0051Rev2_ID;
            else if (ModuleType == Streamer_L433_Module)
                CoreID = Streamer_L433_ID;
            else
                CoreID = Streamer_F042_ID;

            // Every module type allocates four groups, including the pixel group.
            GPIO_GROUPS_COUNT = L433_GPIO_GROUPS_COUNT;
            CorrespondingAnchors = new List<Anchor.Anchors>[GPIO_GROUPS_COUNT];
            GPIOLines = new List<GPIO>[GPIO_GROUPS_COUNT];
            for (int i = 0; i < GPIO_GROUPS_COUNT; i++)
            {
                GPIOLines[i] = new List<GPIO>();
                CorrespondingAnchors[i] = new List<Anchor.Anchors>();
            }


            // GPIO
            //---------------------------------------------------------------------------------------------
            for (int i = 0; i < GPIOS_GROUP_GPIO_COUNT; i++)
            {
                var newLine = new GPIO();
                // The title is the pin number as text; GPIOFunction_Changed parses it back to find
                // the pin, so it must remain numeric.
                newLine.Title = i.ToString();
                newLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                newLine.TitleLength = GPIO_TITLE_LENGTH;
                newLine.Function.ItemsSource = (ModuleType != Streamer_L433_Module ? GPIO_Functions[i] : GPIO_Functions_Streamer_L433[i]);
                newLine.Function.SelectedIndex = 0;
                newLine.ConnectionPoint.Number = i;
                // Each line starts at function 0, so the initial anchors are the EMPTY column-0
                // entries.
                newLine.ConnectionPoint.Type = GPIOAnchor[i][0];
                newLine.FunctionChanged += GPIOFunction_Changed;
                // Only the two F042 streamer types mark pins inactive here; RDC2 and L433 leave
                // IsActive at the line's default.
                if (ModuleType == Streamer_F042_ADAU || ModuleType == Streamer_F042_PCM)
                    newLine.IsActive = Array.IndexOf(STREAMER_CTRL_GPIOS, i) == -1;
                GPIOLines[GPIOS_GROUP_INDEX].Add(newLine);
                CorrespondingAnchors[GPIOS_GROUP_INDEX].Add(GPIOCorrespondingAnchor[i][0]);
            }

            GPIOsItems.ItemsSource = GPIOLines[GPIOS_GROUP_INDEX];

            // GPIO Interfaces
            //---------------------------------------------------------------------------------------------
            for (int i = 0; i < GPIOI_GROUP_GPIO_COUNT; i++)
            {
                var newLine = new GPIO();
                newLine.Title = GPIOInterface_Titles[i];
                newLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                newLine.TitleLength = INTERFACE_TITLE_LENGTH;
                newLine.Function.ItemsSource = GPIO_Activity;
                newLine.Function.SelectedIndex = 0;
                // Bus lines take connection points 16 to 18, after the 16 pins.
                newLine.ConnectionPoint.Number = GPIOS_GROUP_GPIO_COUNT + i;
                newLine.ConnectionPoint.Type = GPIOInterfaceAnchor[i][0];
                newLine.FunctionChanged += GPIOInterfaceFunction_Changed;
                newLine.FlipHorizontal();
                GPIOLines[GPIOI_GROUP_INDEX].Add(newLine);
                CorrespondingAnchors[GPIOI_GROUP_INDEX].Add(GPIOInterfaceCorrespondingAnchor[i][0]);
            }

            GPIOInterfacesItems.ItemsSource = GPIOLines[GPIOI_GROUP_INDEX];

            // DSP Interfaces
            //---------------------------------------------------------------------------------------------
            for (int i = 0; i < DSPI_GROUP_GPIO_COUNT; i++)
            {
                var newLine = new GPIO();
                newLine.Title = DSPInterface_Titles[i];
                newLine.FunctionLength = GPIO_FUNCTION_LENGTH;
                newLine.TitleLength = INTERFACE_TITLE_LENGTH;
                newLine.Function.ItemsSource = GPIO_Activity;
                newLine.Function.SelectedIndex = 0;
                // DSP interface lines take connection points 19 to 21.
                newLine.ConnectionPoint.Number = GPIOS_GROUP_GPIO_COUNT + GPIOI_GROUP_GPIO_COUNT + i;
                newLine.ConnectionPoint.Type = InterfaceAnchor[i][0];
                newLine.FunctionChanged += DSPInterfaceFunction_Changed;
                newLine.FlipHorizontal();
                GPIOLines[DSPI_GROUP_INDEX].Add(newLine);
                CorrespondingAnchors[DSPI_GROUP_INDEX].Add(InterfaceCorrespondingAnchor[i][0]);
            }

            DSPInterfacesItems.ItemsSource = GPIOLines[DSPI_GROUP_INDEX];
            
            //# Pixel
            //#-----------------------------------------------------
            PixelPanel.Visibility = Visibility.Visible;
            for (int i = 0; i < PIXEL_GROUP_GPIO_COUNT; i++)
            {
                var newLine = new GPIO();
                newLine.Title = GPIO_PIXEL_LED;
                newLine.TitleLength = 40;
                newLine.ConnectionPoint.Number = GPIOS_GROUP_GPIO_COUNT + GPIOI_GROUP_GPIO_COUNT + DSPI_GROUP_GPIO_COUNT + i;
                newLine.ConnectionPoint.Type = PixelAnchor;
                // The pixel line has no function list or change handler and starts unconnectable
                // until the pixel settings enable it.
                newLine.IsConnectable = false;
                GPIOLines[PIXEL_GROUP_INDEX].Add(newLine);
                CorrespondingAnchors[PIXEL_GROUP_INDEX].Add(PixelCorrespondingAnchor);
            }

            PixelsItems.ItemsSource = GPIOLines[PIXEL_GROUP_INDEX];

            //# Disable lines if necessary
            //#------------------------------------------
            if (ModuleType == Streamer_L433_Module)
            {
                GpioIBox.IsEnabled = false;
                GPIOLines[DSPI_GROUP_INDEX][DSPI_I2C_INDEX].IsEnabled = false;
            }
            else if (ModuleType != RDC2_0051Rev2_Module)
            {
                GpioIBox.IsEnabled = false;
                GPIOLines[DSPI_GROUP_INDEX][DSPI_SPI_INDEX].IsEnabled = false;
                GPIOLines[DSPI_GROUP_INDEX][DSPI_SPI_CS_INDEX].IsEnabled = false;
            }

            if (ModuleType != Streamer_L433_Module)
                CECButton.Visibility = Visibility.Visible;


            // Every connection point, including the pixel line's, reports clicks to the base class
            // handler; Dispose removes the same subscriptions.
            foreach (List<GPIO> group in GPIOLines)
            {
                foreach (GPIO connection in group)
                {
                    connection.ConnectionPoint.AnchorConnection += ConnectionPoint_LeftButtonDown;
                }
            }

            HWRemovedEventHandler();

            StartDelaySelector.ItemsSource = DelayStrings;
            // Index 4 is "1000" in DelayStrings.
            StartDelaySelector.SelectedIndex = 4;            
        }

        /// <summary>
        /// Recomputes each connection point's centre relative to the parent element so wire ends
        /// follow the block. Nothing happens if the parent is not a Visual.
        /// </summary>
        public override void UpdateConnectionPoints()
        {
            Visual Vis = this.Parent as Visual;
            if(Vis != null)
            {
                foreach (List<GPIO> group in GPIOLines)
                {
                    foreach (GPIO connection in group)
                    {
                        connection.ConnectionPoint.UpdateCenterRelativeTo(Vis);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search over all groups for the line with this connection-point number (0 to 22).
        /// Returns null if no line has it, for example a number saved from a different layout.
        /// </summary>
        public override ConnectionNode GetAnchorConnectionNode(int AnchorNumber)
        {
            foreach (List<GPIO> group in GPIOLines)
            {
                foreach (GPIO connection in group)
                {
                    if (connection.ConnectionPoint.Number == AnchorNumber)
                    {
                        // The node carries the block's full name, the point's last computed centre
                        // and its current anchor type, so it reflects the line's selected
                        // function.
                        return new ConnectionNode(FullName, AnchorNumber, connection.ConnectionPoint.RelativeCenter, connection.ConnectionPoint.Type);
                    }
                }
            }
            return null;
        }        

        /// <summary>
        /// When a wire is dragged from another block, only connectable lines whose accepted type
        /// equals the dragged node's type stay visible. When it is dragged from this block, every
        /// connectable line except the source point is hidden. Lines that are not connectable are
        /// never touched, so an unset pixel line keeps its current flag.
        /// </summary>
        public override void ApplyAnchorFilter(ConnectionNode Node)
        {
            if (FullName != Node.BlockName)
            {
                for (int j = 0; j < GPIO_GROUPS_COUNT; j++)
                {
                    for (int i = 0; i < GPIOLines[j].Count; i++)
                    {
                        if (GPIOLines[j][i].IsConnectable
                        && (Node.AnchorType != CorrespondingAnchors[j][i]))
                        {
                            GPIOLines[j][i].ConnectionPoint.IsFilteredOut = true;
                        }
                    }
                }
            }
            else
            {
                for (int j = 0; j < GPIO_GROUPS_COUNT; j++)
                {
                    for (int i = 0; i < GPIOLines[j].Count; i++)
                    {
                        if (GPIOLines[j][i].IsConnectable
                        && (Node.AnchorNumber != GPIOLines[j][i].ConnectionPoint.Number))
                        {
                            GPIOLines[j][i].ConnectionPoint.IsFilteredOut = true;
                        }
                    }
                }
            }            
        }

        /// <summary>
        /// Clears the flag set by ApplyAnchorFilter on every line, in all four groups.
        /// </summary>
        public override void DiscardAnchorFilter()
        {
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
        /// Enabling the pixel output makes the pixel line wireable and, except on L433, resets pin
        /// 10 to inactive and locks it. Disabling unlocks pin 10 but leaves its selection at "not
        /// active".
        /// </summary>
        private void SetPixelConnectivity()
        {
            if (PixelSettings.IsEnabled)
                GPIOLines[PIXEL_GROUP_INDEX][0].IsConnectable = true;
            else
                GPIOLines[PIXEL_GROUP_INDEX][0].IsConnectable = false;

            if (ModuleType != Streamer_L433_Module)
            {
                if (PixelSettings.IsEnabled)
                {
                    GPIOLines[GPIOS_GROUP_INDEX][PIXEL_GPIO_NUM].Function.SelectedIndex = GPIO_NOT_ACTIVE_STRING_INDEX;
                    GPIOLines[GPIOS_GROUP_INDEX][PIXEL_GPIO_NUM].IsActive = false;
                }
                else
                    GPIOLines[GPIOS_GROUP_INDEX][PIXEL_GPIO_NUM].IsActive = true;
            }
        }

        /// <summary>
        /// Same pattern as the pixel lock, applied to pin 7. Disabling CEC only unlocks the pin; it
        /// does not restore an earlier function.
        /// </summary>
        private void SetCECgpioActivity()
        {
            if (CECSettings.IsEnabled)
            {
                GPIOLines[GPIOS_GROUP_INDEX][CEC_GPIO_NUM].Function.SelectedIndex = GPIO_NOT_ACTIVE_STRING_INDEX;
                GPIOLines[GPIOS_GROUP_INDEX][CEC_GPIO_NUM].IsActive = false;
            }
            else
                GPIOLines[GPIOS_GROUP_INDEX][CEC_GPIO_NUM].IsActive = true;
        }

        /// <summary>
        /// Collects the selected index of every line in the first three groups in creation order,
        /// giving 22 values. Position k in the list matches connection point k, which is how
        /// SetGPIOFunctions reads them back.
        /// </summary>
        public override List<int> GetGPIOFunctions()
        {
            List<int> funcs = new List<int>();
            for (int i = 0; i < GPIOS_GROUP_INDEX + F042_GPIO_GROUPS_COUNT; i++)
            {
                foreach (GPIO line in GPIOLines[i])
                {
                    funcs.Add(line.Function.SelectedIndex);
                }
            }

            return funcs;
        }


        /// <summary>
        /// Restores selections by using each line's connection-point number as the list index, so
        /// FuncList needs at least 22 entries. Bus lines are restored after the pins, so an enabled
        /// bus re-forces and locks its pins over the saved pin values.
        /// </summary>
        public override void SetGPIOFunctions(List<int> FuncList)
        {
            foreach (GPIO line in GPIOLines[GPIOS_GROUP_INDEX])
            {
                line.Function.SelectedIndex = FuncList[line.ConnectionPoint.Number];
            }

            foreach (GPIO line in GPIOLines[GPIOI_GROUP_INDEX])
            {
                line.Function.SelectedIndex = FuncList[line.ConnectionPoint.Number];
            }

            foreach (GPIO line in GPIOLines[DSPI_GROUP_INDEX])
            {
                line.Function.SelectedIndex = FuncList[line.ConnectionPoint.Number];
            }
        }

        /// <summary>
        /// Returns one flag per pin marking input-style functions: button, switch, ADC, touch,
        /// encoder lines without the B marker, and plus/minus button lines without the M marker.
        /// Labels are always read from GPIO_Functions, whatever the module type.
        /// </summary>
        public bool[] GetRegulationGPIO()
        {
            bool[] RegulationGPIOFlags = new bool[GPIOS_GROUP_GPIO_COUNT];
            for (int i = 0; i < GPIOS_GROUP_GPIO_COUNT; i++)
            {
                int currentFunctionIndex = GPIOLines[GPIOS_GROUP_INDEX][i].Function.SelectedIndex;
                // The combo-box index selects the label from the pin's own row; for example, pin 2
                // at index 3 gives GPIO_ADC, which sets the flag.
                string functionName = GPIO_Functions[i][currentFunctionIndex];
                if (functionName == GPIO_BUTTON || functionName == GPIO_SWITCH
                    || functionName == GPIO_ADC || functionName == GPIO_TOUCH
                    || ((functionName.IndexOf(GPIO_ENCODER) != -1) && (functionName.IndexOf(ENCODER_B_LINE) == -1))
                    || ((functionName.IndexOf(GPIO_PMBUTTON) != -1) && (functionName.IndexOf(PMBUTTON_M_LINE) == -1)))
                {
                    RegulationGPIOFlags[i] = true;
                }
                else
                    RegulationGPIOFlags[i] = false;
            }

            return RegulationGPIOFlags;
        }

        /// <summary>
        /// Maps a connection-point number to a small interface code: 16 or 18 gives 1, 17 gives 2,
        /// and any other number gives 0.
        /// </summary>
        public byte GetInterfaceNum(byte GpioNum)
        {
            byte interfaceNum = 0;
            if(GpioNum == GPIOS_GROUP_GPIO_COUNT || GpioNum == (GPIOS_GROUP_GPIO_COUNT + 2))
            {
                interfaceNum = GPIO_INTERFACE_I2C2_INDEX;
            }
            else if (GpioNum == (GPIOS_GROUP_GPIO_COUNT + 1))
            {
                interfaceNum = TOUCH_CAP_GPIO_NUM;
            }

            return interfaceNum;
        }

        /// <summary>
        /// A BootType of -1 does nothing. The boot-lines option resets and locks the first
        /// BootGpioCount pins of BOOT_GPIONumbers, and is skipped when the count is -1. The stream
        /// options lock pin 2, and LR_BCLK additionally locks the I2C2 bus line and pin 12. No path
        /// here unlocks pins, so earlier locks remain.
        /// </summary>
        public void SetBootGpios(int BootType, int BootGpioCount)
        {
            if(BootType != -1)
            {
                if(BootType == MainWindow.COMBO_TYPE_BOOT_LINES && BootGpioCount != -1)
                {
                    for (int i = 0; i < BootGpioCount; i++)
                    {
                        GPIOLines[GPIOS_GROUP_INDEX][BOOT_GPIONumbers[i]].Function.SelectedIndex = GPIO_NOT_ACTIVE_STRING_INDEX;
                        GPIOLines[GPIOS_GROUP_INDEX][BOOT_GPIONumbers[i]].IsActive = false;
                    }
                }
                else if (BootType == MainWindow.COMBO_TYPE_STREAM_LR)
                {
                    EnableStreamLR();
                }
                else if (BootType == MainWindow.COMBO_TYPE_STREAM_LR_BCLK)
                {
                    EnableStreamLR();
                    EnableStreamBCLK();
                }
            }
        }

        /// <summary>
        /// Returns the timer pair for the selected delay; both arrays share the selector's index,
        /// so all three arrays must keep the same length and order.
        /// </summary>
        public void GetStartDelay(out int TimPSC, out int TimARR)
        {
            TimPSC = DelayPSC[StartDelaySelector.SelectedIndex];
            TimARR = DelayARR[StartDelaySelector.SelectedIndex];
        }

        /// <summary>
        /// IsChecked is a nullable bool, so only an explicit true counts as active.
        /// </summary>
        public void GetStartDelayParams(out bool IsDelayActive, out int DelayIndex)
        {           
            DelayIndex = StartDelaySelector.SelectedIndex;
            if (StartDelayCheck.IsChecked == true)
            {
                IsDelayActive = true;
            }
            else
            {
                IsDelayActive = false;
            }
        }


        /// <summary>
        /// The index is set before the checkbox, and the selector must already hold DelayStrings,
        /// so the index must fall within its eight entries.
        /// </summary>
        public void SetStartDelayParams(bool IsDelayActive, int DelayIndex)
        {
            StartDelaySelector.SelectedIndex = DelayIndex;
            StartDelayCheck.IsChecked = IsDelayActive;
        }


        /// <summary>
        /// Reset to "not active" before locking, so the pin is left with no function and an EMPTY
        /// anchor.
        /// </summary>
        private void EnableStreamLR()
        {
            GPIOLines[GPIOS_GROUP_INDEX][STREAM_LR_GPIO_INDEX].Function.SelectedIndex = GPIO_NOT_ACTIVE_STRING_INDEX;
            GPIOLines[GPIOS_GROUP_INDEX][STREAM_LR_GPIO_INDEX].IsActive = false;
        }


        /// <summary>
        /// Takes the I2C2 bus line offline as well as pin 12, because pin 12 is one of the pins
        /// that bus claims in GPIOInterface_Lines.
        /// </summary>
        private void EnableStreamBCLK()
        {
            GPIOLines[GPIOI_GROUP_INDEX][GPIO_INTERFACE_I2C2_INDEX].Function.SelectedIndex = GPIO_NOT_ACTIVE_STRING_INDEX;
            GPIOLines[GPIOI_GROUP_INDEX][GPIO_INTERFACE_I2C2_INDEX].IsActive = false;
            GPIOLines[GPIOS_GROUP_INDEX][STREAM_BCLK_GPIO_INDEX].Function.SelectedIndex = GPIO_NOT_ACTIVE_STRING_INDEX;
            GPIOLines[GPIOS_GROUP_INDEX][STREAM_BCLK_GPIO_INDEX].IsActive = false;
        }


        /// <summary>
        /// The title must parse as a pin number; other titles are ignored. The new index selects
        /// the pin's exposed and accepted anchors from the parallel tables, and connectability
        /// follows whether the index is nonzero.
        /// </summary>
        private void GPIOFunction_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            int Index;
            if(int.TryParse(GPIOTitle, out Index))
            {
                LineFunction_Changed(GPIOLines[GPIOS_GROUP_INDEX][Index], NewFunctionIndex);
                GPIOLines[GPIOS_GROUP_INDEX][Index].ConnectionPoint.Type = GPIOAnchor[Index][NewFunctionIndex];
                CorrespondingAnchors[GPIOS_GROUP_INDEX][Index] = GPIOCorrespondingAnchor[Index][NewFunctionIndex];
                // Touch bookkeeping applies only to pins 3, 4 and 5 on non-L433 modules, where
                // GPIO_Functions actually contains the touch entry.
                if ((ModuleType != Streamer_L433_Module) && (Array.IndexOf(TOUCH_GPIOS, Index) != -1))
                {
                    if (GPIO_Functions[Index][NewFunctionIndex].IndexOf(GPIO_TOUCH) != -1)
                    {
                        // Touch
                        GPIOLines[GPIOS_GROUP_INDEX][STREAM_LR_GPIO_INDEX].Function.SelectedIndex = GPIO_NOT_ACTIVE_STRING_INDEX;
                        GPIOLines[GPIOS_GROUP_INDEX][STREAM_LR_GPIO_INDEX].IsActive = false;
                    }
                    else
                    {
                        // Pin 2 is released only if no touch pin still selects a touch function.
                        // This count checks every touch pin's current selection rather than
                        // tracking state.
                        int touchLines = 0;
                        for(int i = 0; i < GPIOLines[GPIOS_GROUP_INDEX].Count; i++)
                        {
                            if ((Array.IndexOf(TOUCH_GPIOS, i) != -1)
                            && (GPIO_Functions[i][GPIOLines[GPIOS_GROUP_INDEX][i].Function.SelectedIndex].IndexOf(GPIO_TOUCH) != -1))
                            {
                                touchLines++;
                            }
                        }

                        if (touchLines == 0)
                        {
                            GPIOLines[GPIOS_GROUP_INDEX][STREAM_LR_GPIO_INDEX].IsActive = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The bus line's position comes from its title. After updating its own anchors, the
        /// handler claims or releases the GPIO pins listed for that bus.
        /// </summary>
        private void GPIOInterfaceFunction_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            int i;
            if ((i = Array.IndexOf(GPIOInterface_Titles, GPIOTitle)) != -1)
            {
                LineFunction_Changed(GPIOLines[GPIOI_GROUP_INDEX][i], NewFunctionIndex);
                GPIOLines[GPIOI_GROUP_INDEX][i].ConnectionPoint.Type = GPIOInterfaceAnchor[i][NewFunctionIndex];
                CorrespondingAnchors[GPIOI_GROUP_INDEX][i] = GPIOInterfaceCorrespondingAnchor[i][NewFunctionIndex];

                // Enabling a bus sets its pins to the bus function index (3 for I2C, 4 for SPI)
                // and locks them. The forced selection runs the pin-change logic, so the pin anchors
                // follow the bus function; the handler is unhooked after it while the bus holds the pins.
                if (NewFunctionIndex != GPIO_NOT_ACTIVE_STRING_INDEX)
                {
                    foreach (int index in GPIOInterface_Lines[i])
                    {
                        // These indexes hit EMPTY columns in GPIOAnchor, for example pin 7 at
                        // index 4, so while the bus is enabled the pins themselves expose no wire
                        // type.
                        GPIOLines[GPIOS_GROUP_INDEX][index].Function.SelectedIndex = GPIOInterface_FunctionIndex[i];
                        GPIOLines[GPIOS_GROUP_INDEX][index].FunctionChanged -= GPIOFunction_Changed;
                        GPIOLines[GPIOS_GROUP_INDEX][index].IsActive = false;
                    }
                }
                else
                {
                    foreach (int index in GPIOInterface_Lines[i])
                    {
                        // The handler is re-attached before the reset to index 0, so pin handling
                        // is back in place for the reset and for any later change.
                        GPIOLines[GPIOS_GROUP_INDEX][index].FunctionChanged += GPIOFunction_Changed;
                        GPIOLines[GPIOS_GROUP_INDEX][index].IsActive = true;
                        GPIOLines[GPIOS_GROUP_INDEX][index].Function.SelectedIndex = GPIO_NOT_ACTIVE_STRING_INDEX;
                    }
                }
            }
        }


        /// <summary>
        /// DSP lines only switch between inactive and active; the index selects the matching column
        /// of InterfaceAnchor and InterfaceCorrespondingAnchor.
        /// </summary>
        private void DSPInterfaceFunction_Changed(string GPIOTitle, int NewFunctionIndex)
        {
            int i;
            if ((i = Array.IndexOf(DSPInterface_Titles, GPIOTitle)) != -1)
            {
                LineFunction_Changed(GPIOLines[DSPI_GROUP_INDEX][i], NewFunctionIndex);
                GPIOLines[DSPI_GROUP_INDEX][i].ConnectionPoint.Type = InterfaceAnchor[i][NewFunctionIndex];
                CorrespondingAnchors[DSPI_GROUP_INDEX][i] = InterfaceCorrespondingAnchor[i][NewFunctionIndex];
            }
        }


        /// <summary>
        /// Shared by every handler: any function other than "not active" makes the line wireable.
        /// </summary>
        private void LineFunction_Changed(GPIO Line, int NewFunctionIndex)
        {
            Line.IsConnectable = NewFunctionIndex != GPIO_NOT_ACTIVE_STRING_INDEX;
        }

        #region IDisposable Members

        /// <summary>
        /// Only the disposing path unsubscribes the connection-point handlers and calls the base; a
        /// finalizer-path call does neither.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (List<GPIO> group in GPIOLines)
                {
                    foreach (GPIO connection in group)
                    {
                        connection.ConnectionPoint.AnchorConnection -= ConnectionPoint_LeftButtonDown;
                    }
                }

                base.Dispose(disposing);
            }
        }

        #endregion

        /// <summary>
        /// The dialog receives the current settings. Only a confirmed result replaces them, and it
        /// goes through the property setter so the pixel line and pin 10 locks are reapplied.
        /// </summary>
        private void EditPixelModule_Click(object sender, RoutedEventArgs e)
        {
            PixelModuleSettings pixelModuleSettings = new PixelModuleSettings(PixelSettings);
            if (pixelModuleSettings.ShowDialog() == true)
            {
                this.PixelSettings = pixelModuleSettings.Settings;
            }
        }

        /// <summary>
        /// The dialog receives the current settings and the pin count (16). A confirmed result goes
        /// through the CECSettings setter, which reapplies the pin 7 lock.
        /// </summary>
        private void CECButton_Click(object sender, RoutedEventArgs e)
        {
            CECModuleSettings cecModuleSettings = new CECModuleSettings(CECSettings, GPIOLines[GPIOS_GROUP_INDEX].Count);
            if (cecModuleSettings.ShowDialog() == true)
            {
                this.CECSettings = cecModuleSettings.Settings;
            }
        }

        /// <summary>
        /// Byte 3 of the packet is the device's core ID. An RDC2 block also accepts either streamer
        /// ID, but streamer blocks accept only their own. Bytes 4 to 7 give the firmware version,
        /// and bytes 8, 9 and 11 describe the memory chip.
        /// </summary>
        public void HWConnectedEventHandler(ref byte[] USBPacket)
        {
            if ((USBPacket[3] == CoreID) 
                || (CoreID == RDC2_0051Rev2_ID && (USBPacket[3] == Streamer_F042_ID || USBPacket[3] == Streamer_L433_ID)))
            {
                Ishwconnected = true;
                BlockName.Background = Brushes.LightGreen;

                // The build number is bytes 6 and 7 read big-endian; for example, bytes 1, 2,
                // 0x01, 0x2C produce the prefix followed by "1.2.300".
                Firmware.Text = FirmwareWord + USBPacket[4] + "." + USBPacket[5] + "." + ((USBPacket[6] << 8) | USBPacket[7]);

                // Byte 11 equal to 1 means a memory chip was found; byte 8 is its size and byte 9
                // the unit, with any unit other than 0 or 1 adding no suffix. Text is appended to
                // the prefix that HWRemovedEventHandler leaves, so that handler must run before
                // each connect.
                if (USBPacket[11] == 1)
                {
                    MemorySize.Text += USBPacket[8];
                    if (USBPacket[9] == 0) // Mbits
                    {
                        MemorySize.Text += " Mbits";
                    }
                    else if (USBPacket[9] == 1) // kbits
                    {
                        MemorySize.Text += " kbits";
                    }
                }
                else
                {
                    MemorySize.Text += MemoryNotDetected;
                }
            }
        }

        /// <summary>
        /// Restores the disconnected state: flag cleared, orange title background and bare status
        /// prefixes. The constructor also calls this to set the initial display.
        /// </summary>
        public void HWRemovedEventHandler()
        {
            Ishwconnected = false;
            BlockName.Background = Brushes.Orange;
            Firmware.Text = FirmwareWord;
            MemorySize.Text = MemoryChip;
        }
    }
}
