/*
 * Writes each input into a temporary folder unique to the test instance, which Dispose removes,
 * and runs the DSPFile parsers on it. The SigmaStudio XML and DAT exports, PurePath Studio CFG
 * files and values files are each tried on good input and on input that makes them fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ChipStudio;
using Xunit;

namespace ChipStudio.Tests
{
    public class DSPFileTests : IDisposable
    {
        private readonly string Folder = Path.Combine(Path.GetTempPath(), "dspfile-" + Guid.NewGuid().ToString("N"));

        public DSPFileTests()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        private string Write(string Name, string Text)
        {
            string File = Path.Combine(Folder, Name);
            System.IO.File.WriteAllText(File, Text);
            return File;
        }

        /// <summary>
        /// One IC with a program write given in decimal, a register write given in hex, and three
        /// modules: Volume with its parameters inside Algorithm, Label with no parameters, and Mute
        /// with its parameter directly under Module. The Data lists end in a trailing comma.
        /// </summary>
        private const string Xml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Schematic>
  <IC>
    <Name>IC 1</Name>
    <PartNumber>ADAU1701</PartNumber>
    <Program><Name>Program Data</Name><Address>1024</Address><AddrIncr>0</AddrIncr><Size>3</Size><Data>0x00, 0x1C, 0xFF, </Data></Program>
    <Register><Name>Core Register</Name><Address>0x081C</Address><AddrIncr>1</AddrIncr><Size>2</Size><Data>0x00, 0x1C, </Data></Register>
    <Module>
      <CellName>Volume</CellName>
      <Algorithm>
        <ModuleParameter><Name>gain</Name><Address>12</Address><Size>4</Size><Data>0x00, 0x80, 0x00, 0x00, </Data></ModuleParameter>
        <ModuleParameter><Name>Bypass_1</Name><Address>13</Address><Size>4</Size><Data>0x00, 0x00, 0x00, 0x01, </Data></ModuleParameter>
      </Algorithm>
    </Module>
    <Module><CellName>Label</CellName></Module>
    <Module><CellName>Mute</CellName><ModuleParameter><Name>mute</Name><Address>20</Address><Size>1</Size><Data>0x01</Data></ModuleParameter></Module>
  </IC>
</Schematic>";

        [Fact]
        public void SigmaStudioXml_GivesWritesInOrderAndCells()
        {
            Assert.True(DSPFile.ParseSigmaStudioXMLFile(Write("export.xml", Xml), 1, out List<DataTransfer> transfers, out List<DSPCell> cells));

            // Program and Register both become plain writes in file order, with Address and
            // AddrIncr taken as written.
            Assert.Equal(2, transfers.Count);
            Assert.Equal(DataTransfer.TransferTypes.Write, transfers[0].Type);
            Assert.Equal(1024, transfers[0].Address);
            Assert.Equal(0, transfers[0].AddressIncrement);
            Assert.Equal(new byte[] { 0x00, 0x1C, 0xFF }, transfers[0].Data);
            Assert.Equal(DataTransfer.TransferTypes.Write, transfers[1].Type);
            Assert.Equal(0x081C, transfers[1].Address);
            Assert.Equal(1, transfers[1].AddressIncrement);
            Assert.Equal(2, transfers[1].Size);
            Assert.Equal(new byte[] { 0x00, 0x1C }, transfers[1].Data);

            // Every module becomes a cell, Label included. Volume, which has a parameter named
            // Bypass_1, is expected to be bypassable and Discrete; Mute, whose one parameter sits
            // outside any Algorithm, is expected to be Analog and not bypassable.
            Assert.Equal(3, cells.Count);
            DSPCell volume = cells[0];
            Assert.Equal("Volume", volume.Title);
            Assert.True(volume.IsControllable);
            Assert.True(volume.IsBypassable);
            Assert.Equal(DSPCell.DSPCellTypes.Discrete, volume.Type);
            Assert.Equal(2, volume.Parameters.Count);
            Assert.Equal("gain", volume.Parameters[0].Name);
            Assert.Equal(12, volume.Parameters[0].Address);
            Assert.Equal(4, volume.Parameters[0].Size);
            Assert.Equal(new byte[] { 0x00, 0x80, 0x00, 0x00 }, volume.Parameters[0].Data);
            Assert.Equal("Bypass_1", volume.Parameters[1].Name);
            Assert.Equal(13, volume.Parameters[1].Address);
            Assert.Equal(new byte[] { 0x00, 0x00, 0x00, 0x01 }, volume.Parameters[1].Data);
            Assert.False(cells[1].IsControllable);
            Assert.Empty(cells[1].Parameters);
            Assert.Equal(DSPCell.DSPCellTypes.Analog, cells[2].Type);
            Assert.False(cells[2].IsBypassable);
        }

        [Fact]
        public void SigmaStudioDat_SplitsWritesByNumBytesWithCoreAddressWidth()
        {
            // NumBytes, found by the name matching TxBuffer's, gives each write's length, 4 and 3,
            // over TxBuffer's 7 bytes. With core 4 the first two bytes of each write are its
            // address: 0x08, 0x1C becomes 0x081C with data 0x00, 0x58, and 0xF4, 0x03 becomes
            // 0xF403 with data 0x01.
            Write("NumBytes_IC_1.dat", "4,\n3,\n");
            string tx = Write("TxBuffer_IC_1.dat", "0x08, 0x1C, 0x00, 0x58,\n0xF4, 0x03, 0x01,\n");

            Assert.True(DSPFile.ParseSigmaStudioDatFile(tx, 4, out List<DataTransfer> transfers));
            Assert.Equal(2, transfers.Count);
            Assert.Equal(0x081C, transfers[0].Address);
            Assert.Equal(new byte[] { 0x00, 0x58 }, transfers[0].Data);
            Assert.Equal(0xF403, transfers[1].Address);
            Assert.Equal(new byte[] { 0x01 }, transfers[1].Data);
            Assert.All(transfers, t => Assert.Equal(DataTransfer.TransferTypes.Write, t.Type));
            Assert.All(transfers, t => Assert.Equal(0, t.AddressIncrement));

            // A codec (core 5) has one address byte.
            Assert.True(DSPFile.ParseSigmaStudioDatFile(tx, 5, out transfers));
            Assert.Equal(0x08, transfers[0].Address);
            Assert.Equal(new byte[] { 0x1C, 0x00, 0x58 }, transfers[0].Data);
            Assert.Equal(0xF4, transfers[1].Address);
            Assert.Equal(new byte[] { 0x03, 0x01 }, transfers[1].Data);
        }

        [Fact]
        public void PurePathCfg_GivesRegisterWritesAndBursts()
        {
            // Each pair is a register and a value, and the comment line is skipped. The pairs
            // starting 0xfe and 0xff give no write. After 0xfd, 0x05, the bytes 0x3c, 0x01, 0x02,
            // 0x03, 0x04 come out as one write to 0x3c, and the 0x00 after them is in no write.
            string cfg = Write("pcm.cfg",
                "// header\n{ 0x00, 0x00 },\n{ 0x7f, 0x8c },\n{ 0xfe, 0x05 },\n{ 0xff, 0x00 },\n" +
                "{ 0xfd, 0x05 },\n{ 0x3c, 0x01 },\n{ 0x02, 0x03 },\n{ 0x04, 0x00 },\n{ 0x01, 0x11 },\n");

            Assert.True(DSPFile.ParsePurePathStudioCFGFile(cfg, out List<DataTransfer> transfers));
            Assert.Equal(4, transfers.Count);
            Assert.Equal(0x00, transfers[0].Address);
            Assert.Equal(new byte[] { 0x00 }, transfers[0].Data);
            Assert.Equal(0x7f, transfers[1].Address);
            Assert.Equal(new byte[] { 0x8c }, transfers[1].Data);
            Assert.Equal(0x3c, transfers[2].Address);
            Assert.Equal(new byte[] { 0x01, 0x02, 0x03, 0x04 }, transfers[2].Data);
            Assert.Equal(0x01, transfers[3].Address);
            Assert.Equal(new byte[] { 0x11 }, transfers[3].Data);
            Assert.All(transfers, t => Assert.Equal(DataTransfer.TransferTypes.Write, t.Type));
            Assert.All(transfers, t => Assert.Equal(0, t.AddressIncrement));
        }

        [Fact]
        public void ValuesFile_TakesLinesOfExactlyTheCellsBytes()
        {
            // Bytes may be hex or decimal and split by commas or spaces, and blank lines are
            // skipped. Each line must hold exactly the value size, here 2, which gives 0x00, 0x80,
            // 1, 2.
            Assert.True(DSPFile.ParseValuesFile(Write("gain.txt", "0x00, 0x80\n\n1 2\n"), 2, out List<byte> values));
            Assert.Equal(new byte[] { 0x00, 0x80, 1, 2 }, values);

            // Fails on a line of 3 bytes, on a number above a byte, and on a file with no values.
            Assert.False(DSPFile.ParseValuesFile(Write("long.txt", "0x00, 0x80\n1 2 3\n"), 2, out values));
            Assert.False(DSPFile.ParseValuesFile(Write("bad.txt", "0x00, 0x100\n"), 2, out values));
            Assert.False(DSPFile.ParseValuesFile(Write("empty.txt", "\n"), 2, out values));
        }

        [Fact]
        public void Parsers_FailWithWhatTheyRead()
        {
            // The path does not exist: each parser returns false with an empty list rather than
            // null.
            string missing = Path.Combine(Folder, "TxBuffer_IC_9.dat");
            Assert.False(DSPFile.ParseSigmaStudioDatFile(missing, 4, out List<DataTransfer> transfers));
            Assert.Empty(transfers);
            Assert.False(DSPFile.ParsePurePathStudioCFGFile(missing, out transfers));
            Assert.Empty(transfers);
            Assert.False(DSPFile.ParseSigmaStudioXMLFile(missing, 1, out transfers, out List<DSPCell> cells));
            Assert.Empty(cells);

            // A malformed byte stops the CFG file.
            Assert.False(DSPFile.ParsePurePathStudioCFGFile(Write("bad.cfg", "{ 0x00, 0x01 },\n{ 0x0G, 0x00 },\n"), out transfers));
            Assert.NotNull(transfers);

            // NumBytes asks for more than TxBuffer holds: the whole first write is kept.
            Write("NumBytes_IC_2.dat", "3,\n4,\n");
            Assert.False(DSPFile.ParseSigmaStudioDatFile(Write("TxBuffer_IC_2.dat", "0x00, 0x01, 0x02, 0x03,"), 4, out transfers));
            Assert.Single(transfers);
            Assert.Equal(new byte[] { 0x02 }, transfers[0].Data);

            // A Data list that disagrees with its Size fails after the writes before it.
            string shortData = Xml.Replace("<Size>2</Size><Data>0x00, 0x1C, </Data>", "<Size>2</Size><Data>0x00, </Data>");
            Assert.False(DSPFile.ParseSigmaStudioXMLFile(Write("short.xml", shortData), 1, out transfers, out cells));
            Assert.Single(transfers);

            // With no IC element the parse fails, and both lists are empty.
            Assert.False(DSPFile.ParseSigmaStudioXMLFile(Write("noic.xml", "<Schematic><Module/></Schematic>"), 1, out transfers, out cells));
            Assert.Empty(transfers);
            Assert.Empty(cells);
        }
    }
}
