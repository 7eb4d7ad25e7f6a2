/*
 * STAND-IN for the Bluetooth LE link: these machines have no Bluetooth radio. It carries the same
 * Modbus RTU frames over TCP to 127.0.0.1, at the port that the environment variable BLE_STUB_PORT
 * gives, where the instrument stand-in (stubs/IrisDevice, option --ble PORT) answers. The Mac only
 * names the link. Read returns one whole reply: it waits for its first bytes up to the read timeout
 * and takes the rest until the line goes quiet, as an RTU frame ends.
 */
using System;

namespace IrisTransport
{
    public class BleTransport : TcpTransport
    {
        private const int FrameGapMs = 20;

        public ulong Mac { get; }

        // Текст ошибки последнего неудачного Connect, null - подключение удалось
        public string LastConnectError { get; private set; }

        // Канал, поднятый последним удачным Connect
        public string ActiveProfile { get; private set; }

        public BleTransport(ulong mac)
            : base("127.0.0.1", int.TryParse(Environment.GetEnvironmentVariable("BLE_STUB_PORT"), out int port) ? port : 0)
        {
            Mac = mac;
        }

        public override TransportType Type => TransportType.Ble;

        public override bool Connect()
        {
            LastConnectError = null;
            ActiveProfile = null;
            try
            {
                Open();
                ActiveProfile = "stand-in over TCP " + base.ToString();
                return true;
            }
            catch (Exception ex)
            {
                LastConnectError = ex.GetBaseException().Message;
                Disconnect();
                return false;
            }
        }

        public override int Read(byte[] buf, int offset, int count)
        {
            int got = ReadFor(buf, offset, count, readTimeoutMs);
            int n;
            while (got > 0 && got < count && (n = ReadFor(buf, offset + got, count - got, FrameGapMs)) > 0)
            {
                got += n;
            }
            return got;
        }

        public override string ToString()
        {
            return "BLE " + Mac.ToString("X12");
        }
    }
}
