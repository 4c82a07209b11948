namespace ChipStudio
{
    /// <summary>
    /// A controller block: it follows the board on USB, takes the boot lines of a combo project
    /// and holds the start delay.
    /// </summary>
    public interface ISchemaController
    {
        bool IsHWConnected { get; }
        ushort MemoryPageSize { get; }

        void HWConnectedEventHandler(ref byte[] USBPacket);
        void HWRemovedEventHandler();
        void SetBootGpios(int BootType, int BootGpioCount);
        void GetStartDelay(out int TimPSC, out int TimARR);
        void GetStartDelayParams(out bool IsDelayActive, out int DelayIndex);
        void SetStartDelayParams(bool IsDelayActive, int DelayIndex);
    }
}
