/*
 * What ModbusClient does, against the instrument stand-in: identification, reading DevData on a
 * serial line, over TCP and BLE, binding the working link, the register maps and the port scan.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Reflection;
using IrisTransport;
using Modbus;
using Modbus.MemoryMap;
using Modbus.MemoryMap.MemoryMapDevice;
using Modbus.ModbusClientNS;
using Xunit;

namespace ModbusTests
{
    /// <summary>
    /// The tests run one at a time, since each Instrument sets the process-wide BLE_STUB_PORT; the
    /// using declarations kill the device processes when each test returns.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// Reads the private keptBleTransport field by reflection to compare the BLE link
        /// CheckDevice keeps with the one SetHandlePort binds; a renamed field makes this throw
        /// NullReferenceException.
        /// </summary>
        private static ITransport Kept(ModbusClient client)
        {
            return (ITransport)typeof(ModbusClient).GetField("keptBleTransport", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
        }

        /// <summary>
        /// The serial probe must identify model 0x21, pick the MMIrisDin map and leave the pty
        /// closed in this process; the TCP overload takes its transport by ref and must leave it
        /// connected.
        /// </summary>
        [Fact]
        public void CheckDeviceIdentifiesAndClosesTheProbeLink()
        {
            using Instrument dev = Instrument.Model(0x21);
            ModbusClient client = new ModbusClient();
            Assert.True(client.CheckDevice(dev.SerialPort, 1, 115200));
            Assert.Equal(DeviceId.IRIS_DIN, client.DeviceID);
            Assert.IsType<MMIrisDin>(client.GetMemMap());
            Assert.False(dev.SerialOpenHere());

            ITransport tcp = new TcpTransport("127.0.0.1", dev.TcpPort);
            ModbusClient other = new ModbusClient();
            Assert.True(other.CheckDevice(1, ref tcp));
            Assert.Equal(DeviceId.IRIS_DIN, other.DeviceID);
            Assert.True(tcp.IsConnected());
        }

        /// <summary>
        /// Model writes 101..108 to registers 512..519, so each list shows which registers a model
        /// reads and in what order: for 0x1D, 104,103,102,101 is 515 down to 512. Only the 0x1E row
        /// uses the Bluetooth entry point.
        /// </summary>
        [Theory]
        [InlineData(0x1A, "ИРИС-МИ", new[] { 101, 102, 105, 106 }, false)]
        [InlineData(0x1C, "ИРИС-О", new[] { 101, 102, 103, 104 }, false)]
        [InlineData(0x21, "ИРИС-DIN", new[] { 102, 103, 104, 105 }, false)]
        [InlineData(0x1D, "ИРИС-120", new[] { 104, 103, 102, 101 }, false)]
        [InlineData(0x1F, "ИРИС-96", new[] { 101, 103, 105, 102 }, false)]
        [InlineData(0x1E, "ИРИС-О2", new[] { 101, 102, 103, 104 }, true)]
        [InlineData(0x23, "ИРИС-СОПТ", new[] { 108, 106, 104, 102 }, false)]
        public void CheckDeviceAndGetDataReadsEachModel(int id, string name, int[] fast, bool bluetooth)
        {
            using Instrument dev = Instrument.Model(id);
            ModbusClient client = new ModbusClient();
            DevData data = bluetooth
                ? client.CheckDeviceAndGetDataBluetooth(dev.SerialPort, 1, 9600, 2, 0)
                : client.CheckDeviceAndGetData(dev.SerialPort, 1, 9600, 2, 0);
            // SerialNum 123456 is stored as 1 at register 257 and 57920 at 258 (123456 >> 16 and
            // 123456 & 0xFFFF), so it only matches if the words are joined high word first.
            Assert.Equal((uint)id, data.Id);
            Assert.Equal((DeviceId)id, client.DeviceID);
            Assert.Equal(name, data.Name);
            Assert.Equal((uint)Instrument.SerialNum, data.SerialNum);
            Assert.Equal(fast, data.FastSettings);
            Assert.Equal((dev.SerialPort, 1, 9600, 2, 0), (data.PortName, data.AddrMb, data.Baudrate, data.StopBit, data.Parity));
        }

        [Fact]
        public void CheckDeviceAndGetDataEthReadsOverTcp()
        {
            using Instrument dev = Instrument.Model(0x1F);
            DevData data = new ModbusClient().CheckDeviceAndGetDataEth("127.0.0.1", dev.TcpPort);
            Assert.Equal("ИРИС-96", data.Name);
            Assert.Equal((uint)Instrument.SerialNum, data.SerialNum);
            Assert.Equal(new[] { 101, 103, 105, 102 }, data.FastSettings);
            Assert.Equal("127.0.0.1:" + dev.TcpPort, data.PortName);
        }

        /// <summary>
        /// Register 256 holds 0 or 0x30, neither a known model, so both the serial and the TCP read
        /// must give null.
        /// </summary>
        [Theory]
        [InlineData("0")]
        [InlineData("0x30")]
        public void NoKnownModelGivesNull(string id)
        {
            using Instrument dev = new Instrument("--addr", "1", "--reg", "256=" + id + ",1,2");
            Assert.Null(new ModbusClient().CheckDeviceAndGetData(dev.SerialPort, 1, 115200));
            Assert.Null(new ModbusClient().CheckDeviceAndGetDataEth("127.0.0.1", dev.TcpPort));
        }

        /// <summary>
        /// The instrument answers only at address 1 and the second path does not exist; none of
        /// these failures may move DeviceID off UNKNOWN.
        /// </summary>
        [Fact]
        public void NoAnswerOrNoPortGivesFalseAndNull()
        {
            using Instrument dev = Instrument.Model(0x1A);
            ModbusClient client = new ModbusClient();
            Assert.False(client.CheckDevice(dev.SerialPort, 7, 115200));
            Assert.Null(client.CheckDeviceAndGetData(dev.SerialPort, 7, 115200));
            Assert.False(client.CheckDevice("/dev/no-such-port", 1, 115200));
            Assert.Null(client.CheckDeviceAndGetData("/dev/no-such-port", 1, 115200));
            Assert.Equal(DeviceId.UNKNOWN, client.DeviceID);
        }

        /// <summary>
        /// Every register sits one higher than usual: 257 holds 0x1F, 258..259 the serial number 0
        /// and 42, 513..517 the values 1..5. Model 0x1F takes the first, third, fifth and second
        /// setting, so the client must yield 1,3,5,2 and detect a base of 1.
        /// </summary>
        [Fact]
        public void InstrumentCountingFromOneIsReadAtShiftedRegisters()
        {
            using Instrument dev = new Instrument("--addr", "1", "--reg", "257=0x1F,0,42", "--reg", "513=1,2,3,4,5");
            ModbusClient client = new ModbusClient();
            DevData data = client.CheckDeviceAndGetData(dev.SerialPort, 1, 115200);
            Assert.Equal(1, client.GetMemMap().modbusTransport.MmBaseAddr);
            Assert.Equal(42u, data.SerialNum);
            Assert.Equal(new[] { 1, 3, 5, 2 }, data.FastSettings);
            client.SetHandlePort(dev.SerialPort, 1, 115200);
            // The bound map keeps that base, so a request for 256 reaches register 257 and returns
            // 0x001F high byte first.
            Assert.Equal(new byte[] { 0, 0x1F }, client.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 1));
        }

        /// <summary>
        /// With MAC 0 the open must fail and set LastBleConnectError; with Instrument.Mac it must
        /// succeed, clear the error and set LastBleProfile.
        /// </summary>
        [Fact]
        public void BleByMacOpensAndIdentifies()
        {
            ModbusClient client = new ModbusClient();
            using (Instrument dev = Instrument.Model(0x1D))
            {
                Assert.False(client.OpenComPort("BLE", 115200, 1, 0, 0));
                Assert.NotNull(client.LastBleConnectError);
                Assert.True(client.OpenComPort("BLE", 115200, 1, 0, Instrument.Mac));
                Assert.Null(client.LastBleConnectError);
                Assert.NotNull(client.LastBleProfile);
                DevData data = client.IsDefinitionDevice(1, "BLE", 115200);
                Assert.Equal("ИРИС-120", data.Name);
                Assert.Equal(new[] { 104, 103, 102, 101 }, data.FastSettings);
                client.CloseComPort();
            }
            // Once Dispose has killed the device process the MAC no longer connects, and the old
            // profile must be cleared.
            Assert.False(client.OpenComPort("BLE", 115200, 1, 0, Instrument.Mac));
            Assert.NotNull(client.LastBleConnectError);
            Assert.Null(client.LastBleProfile);
        }

        /// <summary>
        /// SetHandlePort for the MAC CheckDevice used must bind the very transport it kept; for
        /// another MAC it must bind a new one, disconnect the kept one and still get answers.
        /// </summary>
        [Fact]
        public void BleLinkKeptByCheckDeviceIsTakenAgainOnlyForTheSameMac()
        {
            using Instrument dev = Instrument.Model(0x1A);
            ModbusClient client = new ModbusClient();
            Assert.True(client.CheckDevice("BLE", 1, 115200, 1, 0, Instrument.Mac));
            ITransport kept = Kept(client);
            Assert.True(kept.IsConnected());
            client.SetHandlePort("BLE", 1, 115200, Instrument.Mac);
            Assert.Same(kept, client.GetMemMap().modbusTransport.SerialPortActive);

            Assert.True(client.CheckDevice("BLE", 1, 115200, 1, 0, Instrument.Mac));
            kept = Kept(client);
            client.SetHandlePort("BLE", 1, 115200, Instrument.Mac + 1);
            Assert.NotSame(kept, client.GetMemMap().modbusTransport.SerialPortActive);
            Assert.False(kept.IsConnected());
            Assert.NotNull(client.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 1));
        }

        /// <summary>
        /// The connection string is "Адрес" with the address, a comma and the link name, with
        /// BleTransport.ToString as the name for BLE.
        /// </summary>
        [Theory]
        [InlineData("serial")]
        [InlineData("tcp")]
        [InlineData("ble")]
        public void SetHandlePortBindsTheLinkForSendRequest(string link)
        {
            using Instrument dev = Instrument.Model(0x1A);
            ModbusClient client = new ModbusClient();
            client.SetHandlePort(dev.Port(link), 1, 115200, Instrument.Mac);
            string name = link == "ble" ? new BleTransport(Instrument.Mac).ToString() : dev.Port(link);
            Assert.Equal("Адрес1," + name, client.current_ConnectionString);
            Assert.NotNull(client.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 600, 3, new ushort[] { 1, 2, 0x1234 }));
            Assert.NotNull(client.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 603, 1, new ushort[] { 4 }));
            // After 1, 2, 0x1234 went to 600..602 and 4 to 603, the four words come back high byte
            // first: 0,1, 0,2, 0x12,0x34, 0,4.
            Assert.Equal(new byte[] { 0, 1, 0, 2, 0x12, 0x34, 0, 4 }, client.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 600, 4));
        }

        /// <summary>
        /// With every name SerialPort.GetPortNames reports marked busy, the scan has no port to try
        /// and must return false.
        /// </summary>
        [Fact]
        public void FindComPortSkipsBusyPorts()
        {
            ModbusClient client = new ModbusClient();
            client.SetListBusyComPort(new List<string>(SerialPort.GetPortNames()));
            Assert.False(client.FindComPort(1));
        }

        /// <summary>
        /// A new client starts on UNKNOWN with an MMIris map; switching to IRIS_SOPT must close
        /// that map's link, IRIS must bring back the same map object, and 0x30, which has no map,
        /// must make SelectMemMap fail and GetMemMap return null.
        /// </summary>
        [Fact]
        public void SelectMemMapSwitchesMapsAndResetsTheOldLink()
        {
            using Instrument dev = Instrument.Model(0x1A);
            ModbusClient client = new ModbusClient();
            Assert.Equal(DeviceId.UNKNOWN, client.DeviceID);
            MMBaseDevice first = client.GetMemMap();
            Assert.IsType<MMIris>(first);
            client.SetHandlePort(dev.Port("tcp"), 1, 115200);
            Assert.True(first.modbusTransport.SerialIsOpen());

            Assert.IsType<MMIrisSopt>(client.GetMemMap(DeviceId.IRIS_SOPT));
            Assert.Equal(DeviceId.IRIS_SOPT, client.DeviceID);
            Assert.False(first.modbusTransport.SerialIsOpen());
            Assert.True(client.SelectMemMap(DeviceId.IRIS));
            Assert.Same(first, client.GetMemMap());

            Assert.False(client.SelectMemMap((DeviceId)0x30));
            Assert.Null(client.GetMemMap());
        }
    }
}
