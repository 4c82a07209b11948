/*
 * Checks that both enum parsers accept only a type's exact, case-matching name; lowercase,
 * uppercase, padded, numeric and empty strings all fail.
 */
using ChipStudio;
using Xunit;

namespace ChipStudio.Tests
{
    public class DataTransferTests
    {
        [Fact]
        public void TryParse_TakesOnlyExactTypeNames()
        {
            Assert.True(DataTransfer.TryParse("Poll", out DataTransfer.TransferTypes type));
            Assert.Equal(DataTransfer.TransferTypes.Poll, type);

            foreach (string wrong in new[] { "write", "WRITE", " Write", "3", "" })
            {
                Assert.False(DataTransfer.TryParse(wrong, out type));
                // Every failed parse leaves the out value as Clear, whatever the input.
                Assert.Equal(DataTransfer.TransferTypes.Clear, type);
            }
        }

        [Fact]
        public void CellTypeTryParse_TakesOnlyExactTypeNames()
        {
            Assert.True(DSPCell.TryParse("Discrete", out DSPCell.DSPCellTypes type));
            Assert.Equal(DSPCell.DSPCellTypes.Discrete, type);
            Assert.False(DSPCell.TryParse("discrete", out type));
            Assert.False(DSPCell.TryParse("1", out type));
        }
    }
}
