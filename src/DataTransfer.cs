/*
 * Describes one transfer: a typed operation on a 16-bit address with a size and an address
 * increment. TryParse turns an exact enum name back into its type.
 */
namespace ChipStudio
{
    public class DataTransfer
    {
        public enum TransferTypes : byte
        {
            Write   = 0x00,
            Read    = 0x01,
            Clear   = 0x02,
            Poll    = 0x03
        };
        //---------------------------------------------
 
        public ushort Address { get; }
        public ushort Size    { get; }
        public byte[] Data    { get; set; }

        public TransferTypes Type { get; }
        public byte AddressIncrement { get; }
        
        //---------------------------------------------
        public DataTransfer(ushort address, ushort datasize, byte adrincr, TransferTypes type)
        {
            Address = address;
            Size = datasize;
            Type = type;
            AddressIncrement = adrincr;
            // Clear transfers keep Data null; other types get a zeroed buffer of Size bytes, for
            // example four bytes when Size is 4.
            if (Type != TransferTypes.Clear)
                Data = new byte[Size];
        }

        //---------------------------------------------
        public static bool TryParse(string value, out TransferTypes result)
        {
            result = TransferTypes.Clear;
            foreach (TransferTypes type in System.Enum.GetValues(typeof(TransferTypes)))
            {
                // The match is exact and case-sensitive, so "Poll" matches but "poll" returns
                // false and leaves result as Clear.
                if (type.ToString() == value)
                {
                    result = type;
                    return true;
                }
            }
            return false;
        }
    }
}
