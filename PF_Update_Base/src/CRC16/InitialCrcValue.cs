/*
 * Starting register values a CRC-16 calculator can be constructed with; cBlCommand uses Zeros.
 */
namespace CRC16
{
    public enum InitialCrcValue
    {
        Zeros,
        NonZero1 = 0xffff,
        NonZero2 = 0x1D0F
    }
}
