/*
 * Numbers the bootloader command kinds; cBlCommand accepts ReadFlashCRC replies even when the
 * frame CRC does not match.
 */
namespace PF3_Update
{
    public enum CommandType
    {
        None = 0,
        GetBootloaderInfo = 1,
        ReadFlaschMemory = 2,
        ReadEEpromMemory = 3,
        ReadConfigMemory = 4,
        ReadFlashCRC = 5,
        EraseFlashMemory = 6,
        WriteFlashMemory = 7,
        RUN = 8
    }
}
