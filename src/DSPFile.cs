using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ChipStudio
{
    /// <summary>
    /// Reads the DSP project files that the DSP blocks and the Reflex boot files take. Every
    /// parser returns false when the file cannot be read whole; its out lists then hold what was
    /// read up to the fault, and are never null.
    /// </summary>
    public static class DSPFile
    {
        //************************************************************
        #region Constants

        private const byte CODEC_CORE_ID = 5;
        private const string DAT_TX_BUFFER_PREFIX = "TxBuffer";
        private const string DAT_NUM_BYTES_PREFIX = "NumBytes";

        private const byte CFG_SKIP = 255;
        private const byte CFG_DELAY = 254;
        private const byte CFG_BURST = 253;

        #endregion
        //************************************************************
        #region SigmaStudio XML export

        /// <summary>
        /// The first IC of the export: its Program and Register elements become Write transfers in
        /// document order, and each Module with parameters (also those nested in an Algorithm)
        /// becomes one cell. A cell with one parameter is Analog, with more Discrete; it is
        /// bypassable when a parameter name contains "bypass" in any case.
        /// </summary>
        public static bool ParseSigmaStudioXMLFile(string File, byte CoreID, out List<DataTransfer> Transfers, out List<DSPCell> Cells)
        {
            Transfers = new List<DataTransfer>();
            Cells = new List<DSPCell>();

            XElement IC;
            try
            {
                IC = XDocument.Load(File).Root?.Element("IC");
            }
            catch (Exception)
            {
                return false;
            }

            if (IC == null)
            {
                return false;
            }

            foreach (XElement Block in IC.Elements().Where(e => e.Name == "Program" || e.Name == "Register"))
            {
                ushort Address, Size;
                byte AddressIncrement = 0;
                List<byte> Data = new List<byte>();
                XElement Increment = Block.Element("AddrIncr");
                if (!TryParseNumber((string)Block.Element("Address"), out Address)
                    || !TryParseNumber((string)Block.Element("Size"), out Size)
                    || (Increment != null && !TryParseByte(Increment.Value, out AddressIncrement))
                    || !TryParseBytes((string)Block.Element("Data"), Data) || Data.Count != Size)
                {
                    return false;
                }

                DataTransfer Transfer = new DataTransfer(Address, Size, AddressIncrement, DataTransfer.TransferTypes.Write);
                Data.CopyTo(Transfer.Data);
                Transfers.Add(Transfer);
            }

            foreach (XElement Module in IC.Elements("Module"))
            {
                DSPCell Cell = new DSPCell((string)Module.Element("CellName"));
                foreach (XElement Parameter in Module.Descendants("ModuleParameter"))
                {
                    ushort Address;
                    byte Size;
                    List<byte> Data = new List<byte>();
                    if (!TryParseNumber((string)Parameter.Element("Address"), out Address)
                        || !TryParseByte((string)Parameter.Element("Size"), out Size)
                        || !TryParseBytes((string)Parameter.Element("Data"), Data) || Data.Count != Size)
                    {
                        return false;
                    }

                    Cell.Parameters.Add(new DSPCellParameter() { Name = (string)Parameter.Element("Name"), Address = Address, Size = Size, Data = Data.ToArray() });
                }

                Cell.IsControllable = Cell.Parameters.Count != 0;
                Cell.IsBypassable = Cell.Parameters.Any(p => p.Name != null && p.Name.IndexOf("bypass", StringComparison.OrdinalIgnoreCase) != -1);
                Cell.Type = (Cell.Parameters.Count == 1) ? DSPCell.DSPCellTypes.Analog : DSPCell.DSPCellTypes.Discrete;
                Cells.Add(Cell);
            }

            return true;
        }

        #endregion
        //************************************************************
        #region SigmaStudio DAT export

        /// <summary>
        /// File is the TxBuffer file; the NumBytes file of the same IC beside it gives the length
        /// of each write. Every write starts with its register address, high byte first: one byte
        /// for the codecs (core 5), two for the other cores.
        /// </summary>
        public static bool ParseSigmaStudioDatFile(string File, byte CoreID, out List<DataTransfer> Transfers)
        {
            Transfers = new List<DataTransfer>();

            string FileName = Path.GetFileName(File);
            if (!FileName.StartsWith(DAT_TX_BUFFER_PREFIX))
            {
                return false;
            }

            string NumBytesFile = Path.Combine(Path.GetDirectoryName(File), DAT_NUM_BYTES_PREFIX + FileName.Substring(DAT_TX_BUFFER_PREFIX.Length));
            List<byte> Buffer = new List<byte>();
            List<int> Counts = new List<int>();
            try
            {
                if (!TryParseBytes(System.IO.File.ReadAllText(File), Buffer))
                {
                    return false;
                }

                foreach (string Count in SplitValues(System.IO.File.ReadAllText(NumBytesFile)))
                {
                    ushort Value;
                    if (!TryParseNumber(Count, out Value))
                    {
                        return false;
                    }
                    Counts.Add(Value);
                }
            }
            catch (Exception)
            {
                return false;
            }

            int AddressWidth = (CoreID == CODEC_CORE_ID) ? 1 : 2;
            int Position = 0;
            foreach (int Count in Counts)
            {
                if (Count < AddressWidth || Position + Count > Buffer.Count)
                {
                    return false;
                }

                ushort Address = Buffer[Position];
                if (AddressWidth == 2)
                {
                    Address = (ushort)((Address << 8) | Buffer[Position + 1]);
                }

                DataTransfer Transfer = new DataTransfer(Address, (ushort)(Count - AddressWidth), 0, DataTransfer.TransferTypes.Write);
                Buffer.CopyTo(Position + AddressWidth, Transfer.Data, 0, Transfer.Size);
                Transfers.Add(Transfer);
                Position += Count;
            }

            // Bytes left over mean the two files do not belong together.
            return Position == Buffer.Count;
        }

        #endregion
        //************************************************************
        #region PurePath CFG

        /// <summary>
        /// Each "{ 0xRR, 0xVV }," line writes value VV to register RR. Command 255 is skipped and
        /// 254 (a delay) too; "{ 253, n }" sends the next n bytes, read two a line, as one burst
        /// write whose first byte is the start register.
        /// </summary>
        public static bool ParsePurePathStudioCFGFile(string File, out List<DataTransfer> Transfers)
        {
            Transfers = new List<DataTransfer>();

            List<byte> Pairs = new List<byte>();
            try
            {
                foreach (string Line in System.IO.File.ReadAllLines(File))
                {
                    string Text = Line.Trim();
                    if (!Text.StartsWith("{"))
                    {
                        continue;
                    }

                    int End = Text.IndexOf('}');
                    List<byte> Pair = new List<byte>();
                    if (End == -1 || !TryParseBytes(Text.Substring(1, End - 1), Pair) || Pair.Count != 2)
                    {
                        return false;
                    }
                    Pairs.AddRange(Pair);
                }
            }
            catch (Exception)
            {
                return false;
            }

            for (int Index = 0; Index < Pairs.Count; Index += 2)
            {
                byte Command = Pairs[Index];
                byte Value = Pairs[Index + 1];
                if (Command == CFG_SKIP || Command == CFG_DELAY)
                {
                    continue;
                }

                DataTransfer Transfer;
                if (Command == CFG_BURST)
                {
                    int Start = Index + 2;
                    if (Value < 2 || Start + Value > Pairs.Count)
                    {
                        return false;
                    }

                    Transfer = new DataTransfer(Pairs[Start], (ushort)(Value - 1), 0, DataTransfer.TransferTypes.Write);
                    Pairs.CopyTo(Start + 1, Transfer.Data, 0, Value - 1);
                    // The burst takes whole lines, so an odd count leaves one padding byte.
                    Index = Start + ((Value + 1) / 2) * 2 - 2;
                }
                else
                {
                    Transfer = new DataTransfer(Command, 1, 0, DataTransfer.TransferTypes.Write);
                    Transfer.Data[0] = Value;
                }
                Transfers.Add(Transfer);
            }

            return true;
        }

        #endregion
        //************************************************************
        #region DSP cell values

        /// <summary>
        /// A values file holds one value a non-empty line: exactly ValueSize bytes, hexadecimal
        /// (0x..) or decimal, the bytes of all the cell's parameters together. Values gets them
        /// in order; any other line, or no value at all, fails the file.
        /// </summary>
        public static bool ParseValuesFile(string File, int ValueSize, out List<byte> Values)
        {
            Values = new List<byte>();
            string[] Lines;
            try
            {
                Lines = System.IO.File.ReadAllLines(File);
            }
            catch (Exception)
            {
                return false;
            }

            foreach (string Line in Lines.Where(l => l.Trim().Length != 0))
            {
                List<byte> Value = new List<byte>();
                if (!TryParseBytes(Line, Value) || Value.Count != ValueSize)
                {
                    return false;
                }
                Values.AddRange(Value);
            }
            return Values.Count != 0;
        }

        #endregion
        //************************************************************
        #region Numbers

        private static IEnumerable<string> SplitValues(string Text)
        {
            return (Text ?? "").Split(new char[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Appends every byte of a list such as "0x00, 0x1C, 12," to Result; false at the first
        /// value that is no byte.
        /// </summary>
        internal static bool TryParseBytes(string Text, List<byte> Result)
        {
            foreach (string Value in SplitValues(Text))
            {
                byte Byte;
                if (!TryParseByte(Value, out Byte))
                {
                    return false;
                }
                Result.Add(Byte);
            }
            return true;
        }

        private static bool TryParseByte(string Text, out byte Result)
        {
            ushort Value;
            bool IsValid = TryParseNumber(Text, out Value) && Value <= byte.MaxValue;
            Result = (byte)Value;
            return IsValid;
        }

        /// <summary>
        /// Hexadecimal with a 0x prefix, else decimal.
        /// </summary>
        private static bool TryParseNumber(string Text, out ushort Result)
        {
            Result = 0;
            if (Text == null)
            {
                return false;
            }

            Text = Text.Trim();
            if (Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return ushort.TryParse(Text.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out Result);
            }
            return ushort.TryParse(Text, out Result);
        }

        #endregion
    }
}
