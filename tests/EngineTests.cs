/*
 * The Modbus engine against the instrument stand-in: reads in parts, the base address shift, the
 * service addresses, exception replies, user function 65, and the link helpers.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IrisTransport;
using Modbus;
using Modbus.ModbusClientNS;
using Xunit;

namespace ModbusTests
{
    /// <summary>
    /// Each test gets the engine a ModbusClient map holds through Bind, or builds one directly, and
    /// checks it against an Instrument process over serial, TCP or BLE.
    /// </summary>
    public class EngineTests
    {
        // Движок карты, к которому SetHandlePort привязал канал link
        private static Modbus.Modbus Bind(Instrument dev, string link, int addrMb = 1)
        {
            ModbusClient client = new ModbusClient();
            // Instrument.Mac goes with every link kind; GetTrasport shows that the name "BLE"
            // yields no transport without a MAC.
            client.SetHandlePort(dev.Port(link), addrMb, 115200, Instrument.Mac);
            return client.GetMemMap().modbusTransport;
        }

        [Theory]
        [InlineData("serial")]
        [InlineData("tcp")]
        [InlineData("ble")]
        public void ReadsInPartsShiftsTheBaseAndReachesServiceAddresses(string link)
        {
            // Register 1000 + i holds i * 3, so 1001 holds 3 and 1004 holds 12.
            ushort[] vals = Enumerable.Range(0, 200).Select(i => (ushort)(i * 3)).ToArray();
            using Instrument dev = new Instrument("--addr", "5", "--reg", "1000=" + string.Join(",", vals));
            Modbus.Modbus mb = Bind(dev, link, 5);
            byte[] all = mb.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 1000, 200);
            Assert.Equal(vals, Enumerable.Range(0, 200).Select(i => Modbus.Utility.Convert.GetWord(all, i * 2)));
            // The 200 registers must take exactly two requests (one Modbus read holds at most
            // 125), both counted as successes with no error.
            Assert.Equal((2u, 2u, 0u), (mb.counterSend, mb.counterSucc, mb.counterErr));

            // With MmBaseAddr 1, SendRequest2 for 1000 reads register 1001 and gets 3; the base
            // goes back to 0 before the next calls.
            mb.MmBaseAddr = 1;
            Assert.Equal(new byte[] { 0, 3 }, mb.SendRequest2(MB_Functions.MB_READ_HOLDING_REGISTERS, 1000, 1));
            mb.MmBaseAddr = 0;
            // The instrument also answers requests sent to 248 and 249, and SendRequestAddr sends
            // to address 5 directly; these return registers 1002..1004.
            Assert.Equal(new byte[] { 0, 6 }, mb.SendRequestAddr248(MB_Functions.MB_READ_HOLDING_REGISTERS, 1002, 1));
            Assert.Equal(new byte[] { 0, 9 }, mb.SendRequestAddr249(MB_Functions.MB_READ_HOLDING_REGISTERS, 1003, 1));
            Assert.Equal(new byte[] { 0, 12 }, mb.SendRequestAddr(5, MB_Functions.MB_READ_HOLDING_REGISTERS, 1004, 1));
        }

        [Fact]
        public void ExceptionReplyOverBleGivesTheMarker()
        {
            using Instrument dev = Instrument.Model(0x1A);
            Modbus.Modbus mb = Bind(dev, "ble");
            // 100 registers from 65500 would run to 65599, past the last register 65535; the
            // instrument answers with an exception and the engine hands back the three bytes FF FF
            // 80 instead of data.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x80 }, mb.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 65500, 100));
        }

        // Ответ «занят» на первый запрос или на вторую часть чтения: повтор даёт все данные
        [Theory]
        [InlineData(1, 4)]
        [InlineData(2, 200)]
        public void BusyReplyOverBleIsAskedAgain(int busyAt, int count)
        {
            // The values 1..count are all distinct, so a word lost or repeated around the busy
            // reply fails the comparison.
            ushort[] vals = Enumerable.Range(0, count).Select(i => (ushort)(i + 1)).ToArray();
            using Instrument dev = new Instrument("--addr", "1", "--busy", busyAt.ToString(), "--reg", "1000=" + string.Join(",", vals));
            Modbus.Modbus mb = Bind(dev, "ble");
            byte[] all = mb.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 1000, count);
            Assert.Equal(vals, Enumerable.Range(0, count).Select(i => Modbus.Utility.Convert.GetWord(all, i * 2)));
        }

        [Theory]
        [InlineData("serial", 100, 0)]
        [InlineData("serial", 600, 249)]
        [InlineData("ble", 600, 248)]
        [InlineData("tcp", 100, 0)]
        public void Fun65ReturnsTheWholeText(string link, int size, int serviceAddr)
        {
            // i * 7 + 1 wraps to a byte, e.g. i = 37 gives 260, stored as 4, so neighbouring bytes
            // always differ.
            byte[] text = Enumerable.Range(0, size).Select(i => (byte)(i * 7 + 1)).ToArray();
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, text);
            using Instrument dev = Instrument.Model(0x1A, "--text", file);
            // Через 248/249 движок привязан к адресу, на который прибор не отвечает
            Modbus.Modbus mb = Bind(dev, link, serviceAddr == 0 ? 1 : 7);
            // Address 248 is tried over BLE, 249 over serial, and the plain call at address 1 over
            // serial and TCP, with texts of 100 and 600 bytes.
            byte[] got = serviceAddr == 248 ? mb.SendRequestAddr248_fun65(MB_Functions.MB_USER_FUNCTION_65, 0x10, 0)
                : serviceAddr == 249 ? mb.SendRequestAddr249_fun65(MB_Functions.MB_USER_FUNCTION_65, 0x10, 0)
                : mb.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, 0x10, 0);
            // The temp file is removed before the assert, so a failed comparison does not leave it
            // behind.
            File.Delete(file);
            Assert.Equal(text, got);
        }

        // Порт закрыт во время запроса функции 65, затем и сокет сброшен во время чтения: канал не остаётся занятым
        [Fact]
        public void LinkLostDuringARequestLeavesTheEngineFree()
        {
            using Instrument dev = Instrument.Model(0x1A);
            Modbus.Modbus mb = Bind(dev, "serial", 7);
            // The request goes to address 7, which never answers, so it is still waiting when this
            // thread calls Disconnect 300 ms later; Record.Exception absorbs whatever the
            // interrupted call throws.
            Thread closer = new Thread(() => { Thread.Sleep(300); mb.Disconnect(); });
            closer.Start();
            Record.Exception(() => mb.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, 0x10, 0));
            closer.Join();
            // Reopening the same port object and reading the model id from address 1 shows the
            // engine did not stay busy.
            mb.GetSetialPort().Open();
            Assert.Equal(new byte[] { 0, 0x1A }, mb.SendRequestAddr(1, MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 1));

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            ITransport tcp = new TcpTransport("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(tcp.Connect());
            Socket peer = listener.AcceptSocket();
            // The accepting side reads the request and closes with a zero linger time, which
            // resets the connection instead of answering; the engine must give null and still work
            // on the instrument's TCP link next.
            new Thread(() => { peer.Receive(new byte[256]); peer.LingerState = new LingerOption(true, 0); peer.Close(); }).Start();
            mb.SetSerial(tcp, 1);
            Assert.Null(mb.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 1));
            listener.Stop();
            mb.SetSerial(new TcpTransport("127.0.0.1", dev.TcpPort), 1);
            mb.SerialPortActive.Connect();
            Assert.Equal(new byte[] { 0, 0x1A }, mb.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 1));
        }

        [Fact]
        public void LinkHelpersOpenNameAndCloseTheLinks()
        {
            using Instrument dev = Instrument.Model(0x1A);
            // Only the returned type is checked: "host:port" or host plus port gives TCP, a device
            // path gives serial, and "BLE" gives null without a MAC and a BleTransport with one.
            Assert.IsType<TcpTransport>(ModbusClient.GetTrasport("127.0.0.1:502", 0, 1, 0));
            Assert.IsType<TcpTransport>(ModbusClient.GetTrasport("127.0.0.1", 502));
            Assert.IsType<SerialTransport>(ModbusClient.GetTrasport(dev.SerialPort, 115200, 1, 0));
            Assert.Null(ModbusClient.GetTrasport("BLE", 0, 1, 0));
            Assert.IsType<BleTransport>(ModbusClient.GetTrasport("BLE", 0, 1, 0, Instrument.Mac));

            ModbusClient client = new ModbusClient();
            Assert.False(client.OpenComPort("/dev/no-such-port", 115200));
            Assert.True(client.OpenComPort(dev.SerialPort, 115200));
            client.CloseComPort();
            Assert.False(dev.SerialOpenHere());
            Assert.True(client.OpenEth("127.0.0.1", dev.TcpPort));
            client.CloseEth();

            SerialPort sp = new SerialPort(dev.SerialPort, 115200);
            Modbus.Modbus mb = new Modbus.Modbus();
            // mb.OpenComPort opens the SerialPort passed by ref; SetSerial wraps it, and
            // GetSetialPort must return that same object.
            Assert.True(mb.OpenComPort(ref sp, dev.SerialPort, 1, 115200));
            mb.SetSerial(new SerialTransport(sp), 1);
            Assert.Same(sp, mb.GetSetialPort());
            Assert.Equal(dev.SerialPort, mb.GetSerialPortName());
            Assert.Equal(TransportType.Serial, mb.GetTransportType());
            Assert.Equal("Адрес1," + dev.SerialPort, mb.ToString());
            Assert.Equal(new byte[] { 0, 0x1A }, mb.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 1));
            // After ResetSerial the port is closed and ToString gives the text for an inactive
            // engine.
            mb.ResetSerial();
            Assert.False(mb.SerialIsOpen());
            Assert.Equal("не активен", mb.ToString());

            ITransport tcp = new TcpTransport("127.0.0.1", dev.TcpPort);
            Assert.True(tcp.Connect());
            mb.SetSerial(tcp, 1);
            Assert.True(mb.IsTransportType_Eth());
            Assert.Equal("Адрес1,127.0.0.1:" + dev.TcpPort, mb.ToString());
            mb.Disconnect();
            Assert.False(mb.SerialIsOpen());
        }
    }
}
