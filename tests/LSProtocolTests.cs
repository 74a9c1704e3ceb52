/*
 * Checks the exact bytes LSProtocol puts into each outgoing report, along with its byte-order
 * helpers, without touching a drive. Report copies a frame's raw memory, so every assertion pins
 * the struct layout as well as the values. The index and size sit big-endian at fixed offsets, and
 * the data follows the size.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using SelsaVan;
using Xunit;

namespace DFU_Example.Tests
{
    public class LSProtocolTests
    {
        private readonly LSProtocol protocol = new LSProtocol();

        // The frame as the drive receives it: one 65-byte report.
        private static unsafe byte[] Report(FRAMEUSB frame)
        {
            // Unsafe code is needed to take sizeof and the address of this struct. The copy is
            // exactly as long as the struct, which the next test pins at 65 bytes.
            byte[] report = new byte[sizeof(FRAMEUSB)];
            Marshal.Copy((IntPtr)(&frame), report, 0, report.Length);
            return report;
        }

        [Fact]
        public void ReadFrameCarriesHeaderAndBigEndianIndexAndSize()
        {
            byte[] report = Report(protocol.ReadSdoDWord(0x2100, 3));

            Assert.Equal(65, report.Length);
            // Bytes 6–7 hold index 0x2100 high byte first, byte 8 holds sub-index 3, and bytes
            // 9–12 hold size 4, also big-endian. Everything after that is zero.
            Assert.Equal(new byte[] { 0x01, 0x2B, 0x0D, 0x00, 0x00, 0x00, 0x21, 0x00, 0x03, 0x00, 0x00, 0x00, 0x04 }, report.Take(13));
            Assert.All(report.Skip(13), b => Assert.Equal(0, b));
        }

        [Fact]
        public void WriteFramesCarryTheirWidthAndBigEndianData()
        {
            byte[] word = Report(protocol.WriteSdoWord(0x2701, 0, 500));
            // Byte 3 is 0x80 here, where a read frame has 0x00. Size 2 is followed by 500 as 0x01
            // 0xF4.
            Assert.Equal(new byte[] { 0x01, 0x2B, 0x0D, 0x80, 0x00, 0x00, 0x27, 0x01, 0x00, 0x00, 0x00, 0x00, 0x02, 0x01, 0xF4 }, word.Take(15));

            byte[] int16 = Report(protocol.WriteSdoInt16(0x2100, 0, 500));
            Assert.Equal(new byte[] { 0x00, 0x02, 0x01, 0xF4, 0x00 }, int16.Skip(11).Take(5));
            // -2 is 0xFFFE, so it goes out as FF FE.
            Assert.Equal(new byte[] { 0xFF, 0xFE }, Report(protocol.WriteSdoInt16(0x2100, 0, -2)).Skip(13).Take(2));

            byte[] int32 = Report(protocol.WriteSdoInt32(0x2100, 0, 0x01020304));
            Assert.Equal(new byte[] { 0x00, 0x04, 0x01, 0x02, 0x03, 0x04 }, int32.Skip(11).Take(6));
        }

        [Fact]
        public void DriveMoveGivesTheArgumentFrameThenTheCommandFrame()
        {
            FRAMEUSB[] frames = protocol.SendCmdDriveMov(3, 500);

            Assert.Equal(2, frames.Length);
            // Order is asserted as well as content: the value 500 for 0x2701 comes first, and the
            // command 3 for 0x2700 comes second.
            Assert.Equal(Report(protocol.WriteSdoWord(0x2701, 0, 500)), Report(frames[0]));
            Assert.Equal(Report(protocol.WriteSdoWord(0x2700, 0, 3)), Report(frames[1]));
        }

        [Fact]
        public void TextGoesOutOneByteACharacterAndComesBack()
        {
            FRAMEUSB frame = protocol.WriteSdoArrByte(0x2100, 1, "12".ToCharArray());
            byte[] report = Report(frame);

            Assert.Equal(new byte[] { 0x01, 0x2B, 0x0D, 0x80, 0x00, 0x00, 0x21, 0x00, 0x01, 0x00, 0x00, 0x00, 0x02, (byte)'1', (byte)'2', 0x00 }, report.Take(16));
            Assert.Equal("12", protocol.GetNameFromSdo(frame, 2));
        }

        [Fact]
        public void TextLongerThanTheDataBlockIsCutAtFortyBytes()
        {
            string text = new string('a', 39) + "bc";
            FRAMEUSB frame = protocol.WriteSdoArrByte(0x2100, 0, text.ToCharArray());

            Assert.Equal(41, protocol.SWAP16(frame.sd.NumberofBytes));
            // The size field still says 41, but only 40 characters come back, so the data block is
            // 40 bytes long.
            Assert.Equal(text.Substring(0, 40), protocol.GetNameFromSdo(frame, 41));
        }

        [Fact]
        public void SwapsReverseByteOrder()
        {
            Assert.Equal(0x3412, protocol.SWAP16(0x1234));
            Assert.Equal(0x78563412u, protocol.SWAP32(0x12345678));
            Assert.Equal(0x04030201, protocol.SWAPI32(0x01020304));
            Assert.Equal(-1, protocol.SWAPI32(-1));
            // -2 is 0xFFFE. Swapped, it becomes 0xFEFF, which read as a signed 16-bit value is
            // -257. -1 has all bytes equal, so it comes back unchanged.
            Assert.Equal(-257, protocol.SWAPI16(-2));
        }
    }
}
