/*
 * Exercises SerialPortUtil's frame building, busy flag, answer reading and byte helpers with no
 * hardware attached.
 */
using ABSClient.utils;
using Xunit;

namespace ABSClient.Tests
{
    // No port is open here: sendCommand still builds and returns the frame it would write.
    public class SerialPortUtilTests
    {
        [Fact]
        public void HandshakeFrameHasLengthCommandDataAndAdditiveChecksum()
        {
            byte[] frame = SerialPortUtil.sendCommand(0xFC, new byte[] { 0xCA, 0xA5 });

            // The length byte 03 counts command plus data, and the checksum is the low byte of
            // 03+FC+CA+A5 = 0x26E, so 6E.
            Assert.Equal("03 FC CA A5 6E", SerialPortUtil.bytesToHexString(frame));
            Assert.Equal(SerialPortUtil.HexStringToBytes("03 FC CA A5 6E"), frame);
        }

        [Fact]
        public void CommandWithoutDataIsTheFixedThreeByteFrame()
        {
            // With no data the length is 01 and the checksum is 01+3E = 3F.
            Assert.Equal(new byte[] { 0x01, 0x3E, 0x3F }, SerialPortUtil.sendCommand(0x3E, null));
        }

        [Fact]
        public void NoFrameIsSentWhileTheLinkIsBusy()
        {
            SerialPortUtil.ready = false;
            try
            {
                Assert.Null(SerialPortUtil.sendCommand(0x3E, null));
            }
            finally
            {
                // ready is shared static state, so it is restored even if the assertion fails.
                SerialPortUtil.ready = true;
            }
        }

        [Fact]
        public void NoAnswerIsReadWithoutAnOpenPort()
        {
            Assert.Null(SerialPortUtil.readAnswerCommon());
        }

        [Fact]
        public void WheelSpeedIsReadLowByteFirst()
        {
            // 0x34 is the low byte and 0x12 the high byte, giving 0x1234.
            Assert.Equal(0x1234, SerialPortUtil.ToShort(0x34, 0x12));
        }
    }
}
