using System;
using System.Collections.Generic;

namespace ChipStudio
{
    /// <summary>
    /// STAND-IN for the controller board on USB, which is not here. It is plugged in only while
    /// the environment variable BOARD_CORE_ID holds a core id (absent by default, so nothing is
    /// plugged). It answers ControllerDriver's info request with a packet laid out as the
    /// controllers' HWConnectedEventHandler read it (byte 3 core id, 4-7 firmware version, 8-9
    /// memory size and unit, 11 memory found) and keeps the pages written to it in Memory.
    /// </summary>
    public static class USB_device
    {
        private const string CORE_ID_VARIABLE = "BOARD_CORE_ID";
        private const int REPORT_SIZE = 64;
        private const byte CMD_INFO = 0x01;
        private const byte CMD_DATA = 0x02;
        private const byte CMD_WRITE_PAGE = 0x03;
        private const byte ERASED = 0xFF;
        private const byte MEMORY_SIZE_MBITS = 16;

        private static bool IsOpened;
        private static byte[] Answer;
        private static readonly List<byte> PageBuffer = new List<byte>();

        /// <summary>
        /// The board's memory: page N of size S starts at N * S; never written bytes are erased.
        /// </summary>
        public static List<byte> Memory { get; } = new List<byte>();

        /// <summary>
        /// The stand-in answers whatever device filter it is asked for.
        /// </summary>
        public static bool IsPlugged(string Filter)
        {
            byte CoreID;
            return byte.TryParse(Environment.GetEnvironmentVariable(CORE_ID_VARIABLE), out CoreID);
        }

        public static bool Open()
        {
            IsOpened = IsPlugged(null);
            PageBuffer.Clear();
            Answer = null;
            return IsOpened;
        }

        public static void Close()
        {
            IsOpened = false;
        }

        /// <summary>
        /// Takes one report; false when the board is not open or has gone away.
        /// </summary>
        public static bool Write(byte[] Report)
        {
            byte CoreID;
            if (!IsOpened || !byte.TryParse(Environment.GetEnvironmentVariable(CORE_ID_VARIABLE), out CoreID))
            {
                IsOpened = false;
                return false;
            }

            if (Report[0] == CMD_INFO)
            {
                Answer = new byte[REPORT_SIZE];
                Answer[0] = CMD_INFO;
                Answer[3] = CoreID;
                Answer[4] = 1;                   // firmware 1.0.0
                Answer[8] = MEMORY_SIZE_MBITS;
                Answer[9] = 0;                   // Mbits
                Answer[11] = 1;                  // memory found
            }
            else if (Report[0] == CMD_DATA)
            {
                for (int Index = 0; Index < Report[1]; Index++)
                {
                    PageBuffer.Add(Report[2 + Index]);
                }
            }
            else if (Report[0] == CMD_WRITE_PAGE)
            {
                int Page = (Report[1] << 8) | Report[2];
                int PageSize = (Report[3] << 8) | Report[4];
                bool IsWritten = PageBuffer.Count == PageSize;
                if (IsWritten)
                {
                    while (Memory.Count < (Page + 1) * PageSize)
                    {
                        Memory.Add(ERASED);
                    }
                    for (int Index = 0; Index < PageSize; Index++)
                    {
                        Memory[Page * PageSize + Index] = PageBuffer[Index];
                    }
                }
                PageBuffer.Clear();
                Answer = new byte[REPORT_SIZE];
                Answer[0] = CMD_WRITE_PAGE;
                Answer[1] = (byte)(IsWritten ? 0 : 1);
            }
            return true;
        }

        /// <summary>
        /// The board's answer to the last request; false when there is none.
        /// </summary>
        public static bool Read(out byte[] Report)
        {
            Report = Answer;
            Answer = null;
            return Report != null;
        }
    }
}
