namespace CRC16
{
    /// <summary>
    /// CRC-16-CCITT: polynomial 0x1021, MSB first, no final XOR. Checksums are returned low byte
    /// first, the order in which frames carry them.
    /// </summary>
    public class Crc16Ccitt
    {
        const ushort poly = 0x1021;
        readonly ushort initialValue;
        ushort runningCrc;

        public Crc16Ccitt(InitialCrcValue initialValue)
        {
            this.initialValue = (ushort)initialValue;
            runningCrc = this.initialValue;
        }

        /// <summary>
        /// Adds one byte to the running checksum.
        /// </summary>
        public void addValue(byte value)
        {
            runningCrc = Update(runningCrc, value);
        }

        /// <summary>
        /// The running checksum of all bytes added so far.
        /// </summary>
        public byte[] GetChecksum()
        {
            return ToBytes(runningCrc);
        }

        public byte[] ComputeChecksumBytes(byte[] bytes)
        {
            return ComputeChecksumBytes(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A fresh checksum from the start value over length bytes from start; the running
        /// checksum is left as it is.
        /// </summary>
        public byte[] ComputeChecksumBytes(byte[] bytes, int start, int length)
        {
            ushort crc = initialValue;
            for (int i = start; i < start + length; i++)
                crc = Update(crc, bytes[i]);
            return ToBytes(crc);
        }

        static ushort Update(ushort crc, byte value)
        {
            crc ^= (ushort)(value << 8);
            for (int bit = 0; bit < 8; bit++)
            {
                if ((crc & 0x8000) != 0)
                    crc = (ushort)((crc << 1) ^ poly);
                else
                    crc = (ushort)(crc << 1);
            }
            return crc;
        }

        static byte[] ToBytes(ushort crc)
        {
            return new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }
    }
}
