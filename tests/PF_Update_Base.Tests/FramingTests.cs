/*
 * Unit tests for the framing pieces: CRC-16-CCITT with a zero start value, parsing of bootloader
 * replies in cBlCommand, and ordering of port names. cBlCommand is fed one byte at a time through
 * AddByte. When a frame ends it raises either ready or error, and Feed records those events so the
 * tests can check the outcome.
 */
using System.Collections.Generic;
using System.Text;
using CRC16;
using PF3_Update;
using PF_Update;
using Xunit;

namespace PF_Update_Base.Tests
{
    public class Crc16CcittTests
    {
        [Fact]
        public void ChecksumOfCheckStringIsLowByteFirst()
        {
            var crc = new Crc16Ccitt(InitialCrcValue.Zeros);
            // With a zero start, the standard check string gives 0x31C3, which is emitted low byte
            // first as C3 31.
            Assert.Equal(new byte[] { 0xC3, 0x31 }, crc.ComputeChecksumBytes(Encoding.ASCII.GetBytes("123456789")));
        }

        [Fact]
        public void RangeOverloadCoversOnlyTheRange()
        {
            var crc = new Crc16Ccitt(InitialCrcValue.Zeros);
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            // Offset 2, length 3 of "123456789" is "345".
            Assert.Equal(crc.ComputeChecksumBytes(Encoding.ASCII.GetBytes("345")), crc.ComputeChecksumBytes(data, 2, 3));
        }

        [Fact]
        public void RunningChecksumAgreesWithComputeAndDoesNotLeakIntoIt()
        {
            var crc = new Crc16Ccitt(InitialCrcValue.Zeros);
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            foreach (byte b in data)
                crc.addValue(b);
            Assert.Equal(new byte[] { 0xC3, 0x31 }, crc.GetChecksum());
            // After the running sum, Compute on the same object still gives C3 31, so the addValue
            // state does not feed into it.
            Assert.Equal(new byte[] { 0xC3, 0x31 }, crc.ComputeChecksumBytes(data));
        }
    }

    public class cBlCommandTests
    {
        // payload 04 0F 05 41, CRC D0 41, each payload byte equal to ETX, STX or DLE escaped
        static readonly byte[] escapedReply = { 0x0F, 0x05, 0x04, 0x05, 0x0F, 0x05, 0x05, 0x41, 0xD0, 0x41, 0x04 };

        static List<string> Feed(cBlCommand cmd, params byte[][] parts)
        {
            var events = new List<string>();
            cmd.evCommandReady += (s, e) => events.Add("ready");
            cmd.evCommandError += (s, e) => events.Add("error");
            foreach (byte[] part in parts)
                foreach (byte b in part)
                    cmd.AddByte(b);
            return events;
        }

        [Fact]
        public void EscapedReplyCompletesWithUnescapedData()
        {
            var cmd = new cBlCommand(CommandType.WriteFlashMemory);
            var events = Feed(cmd, escapedReply);
            Assert.Equal(new[] { "ready" }, events);
            Assert.True(cmd.IsComplete);
            Assert.True(cmd.IsOK);
            // GetData returns the unescaped frame with its leading 0F, the CRC and the closing 04
            // still in place.
            Assert.Equal(new byte[] { 0x0F, 0x04, 0x0F, 0x05, 0x41, 0xD0, 0x41, 0x04 }, cmd.GetData());
        }

        [Fact]
        public void BadChecksumRaisesErrorExceptForCrcReplies()
        {
            byte[] bad = (byte[])escapedReply.Clone();
            // This corrupts the first CRC byte (D0 becomes 2F).
            bad[8] ^= 0xFF;
            var cmd = new cBlCommand(CommandType.ReadFlaschMemory);
            Assert.Equal(new[] { "error" }, Feed(cmd, bad));
            Assert.False(cmd.IsOK);

            // A ReadFlashCRC command reports ready even when the checksum does not match.
            var crcCmd = new cBlCommand(CommandType.ReadFlashCRC);
            Assert.Equal(new[] { "ready" }, Feed(crcCmd, bad));
        }

        [Fact]
        public void StxInsideFrameRestartsIt()
        {
            var cmd = new cBlCommand(CommandType.ReadFlaschMemory);
            // The partial frame 0F 01 02 is discarded when the next 0F arrives, so only the 8
            // bytes of the second frame remain.
            var events = Feed(cmd, new byte[] { 0x0F, 0x01, 0x02 }, escapedReply);
            Assert.Equal(new[] { "ready" }, events);
            Assert.Equal(8, cmd.GetData().Length);
        }

        [Fact]
        public void DeMaskBLDataKeepsEscapedBytesAndDropsTrailingDle()
        {
            byte[] masked = { 0x05, 0x05, 0x05, 0x0F, 0x01, 0x05 };
            // Here 05 05 yields 05 and 05 0F yields 0F, 01 passes through, and the lone trailing
            // 05 is dropped.
            Assert.Equal(new byte[] { 0x05, 0x0F, 0x01 }, cBlCommand.DeMaskBLData(masked, masked.Length));
        }
    }

    public class PortCompareTests
    {
        [Fact]
        public void SortsByPortNumber()
        {
            var ports = new List<string> { "COM10", "COM9", "COM1" };
            // Ports are ordered by their number, so COM10 comes after COM9, unlike plain string
            // order.
            ports.Sort(new PortCompare());
            Assert.Equal(new[] { "COM1", "COM9", "COM10" }, ports);
        }
    }
}
