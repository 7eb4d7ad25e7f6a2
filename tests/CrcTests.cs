/*
 * The engine's CRC check on Modbus RTU frames.
 */
using Xunit;

namespace ModbusTests
{
    public class CrcTests
    {
        [Fact]
        public void CheckResponseAcceptsValidFrameAndRejectsChangedByte()
        {
            // Read holding registers 0x006B, 3 registers, from slave 0x11: CRC 0x8776, low byte first
            byte[] frame = { 0x11, 0x03, 0x00, 0x6B, 0x00, 0x03, 0x76, 0x87 };
            Modbus.Modbus mb = new Modbus.Modbus();
            Assert.True(mb.checkResponse(frame, (uint)frame.Length));
            frame[3] ^= 0x01;
            Assert.False(mb.checkResponse(frame, (uint)frame.Length));
        }
    }
}
