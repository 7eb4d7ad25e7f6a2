/*
 * Finds a measuring instrument over a serial port, TCP ("host:port" names) or BLE (the name "BLE"
 * plus a Mac), identifies its model through MMBaseDevice.GetId and switches MemoryMap_ to the
 * matching register map from the fixed list built in the constructor. There are two probing paths.
 * CheckDevice builds a local transport, identifies the device and closes the link, except that a
 * connected BLE link is kept in keptBleTransport for the next SetHandlePort with the same Mac.
 * CheckDeviceAndGetData* and CheckDeviceAndGetDataEth open the shared SerialTransport field, let
 * IsDefinitionDevice read the serial number and fast settings into a DevData, then close it.
 * SetHandlePort opens the working link and hands it to the selected map's modbusTransport, which
 * SendRequest then uses; since every path shares current_DeviceID and MemoryMap_, each successful
 * identification changes the map that later calls talk through.
 */
using IrisTransport;
using Modbus.MemoryMap;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace Modbus.ModbusClientNS
{
    public class ModbusClient
    {
        /// <summary>
        /// Transport opened by OpenComPort or OpenEth and read by IsDefinitionDevice; CloseComPort
        /// disconnects it and sets it back to null. It is separate from the transport a map holds
        /// after SetHandlePort.
        /// </summary>
        private ITransport SerialTransport;
        // BLE-транспорт, оставленный открытым после успешной проверки CheckDevice.
        // Следующий SetHandlePort для BLE с тем же Mac забирает его вместо создания
        // нового. null = нет сохранённого транспорта для повторного использования.
        private ITransport keptBleTransport;
        /// <summary>
        /// Register map of the currently selected model; SendRequest and SetHandlePort go through
        /// its modbusTransport. SelectMemMap sets it to null when no listed map has the requested
        /// id.
        /// </summary>
        private MMBaseDevice MemoryMap_;

		/// <summary>
		/// Свойство Device возвращает ID текущего выбранного устройства
		/// </summary>
		public DeviceId DeviceID
        {
            // Changes only through SelectMemMap, that is after an identification or a GetMemMap
            // call with an explicit id.
            get => current_DeviceID;
        }

        public string current_ConnectionString
        {
            // Calls GetMemMap without an id, so the selection stays as it is; the result is null
            // when no map is selected or the map has no transport.
            get => GetMemMap()?.modbusTransport?.ToString();
        }

        /// <summary>
        /// Index 0, the MMIris map, becomes the default before any device is identified, while
        /// current_DeviceID stays UNKNOWN; because SelectMemMap takes the first match, the order
        /// also decides which map wins if two share an IdDevice.
        /// </summary>
        public ModbusClient()
        {
            MMBaseDevices.Add(new MemoryMap.MemoryMapDevice.MMIris());
            MMBaseDevices.Add(new MemoryMap.MemoryMapDevice.MMIrisNinja());
            MMBaseDevices.Add(new MemoryMap.MemoryMapDevice.MMIrisDin());
            MMBaseDevices.Add(new MemoryMap.MemoryMapDevice.MMIris120());
            MMBaseDevices.Add(new MemoryMap.MemoryMapDevice.MMIrisBase());
            MMBaseDevices.Add(new MemoryMap.MemoryMapDevice.MMIrisO2());
            MMBaseDevices.Add(new MemoryMap.MemoryMapDevice.MMIrisSopt());

			// Задание «карты памяти», которую будем использовать по-умолчанию, если в 
			// CheckDevice (CheckDeviceAndGetData и др.) не удастся определить карту памяти,
			// то MemoryMap_ - будет пустым (null)
			MemoryMap_ = MMBaseDevices[0];
        }

        public void Dispose()
        {
            DiscardKeptBle();
        }

        // Список поддерживаемых объектов приборов, которыми умеет взаимодействовать библиотека
        readonly ObservableCollection<MMBaseDevice> MMBaseDevices = 
            new ObservableCollection<MMBaseDevice>();

		/// <summary>
		/// Switches the shared map only when the id differs from current_DeviceID. When the map
		/// object changes, the old map's transport is reset so it does not stay bound. An id with
		/// no map leaves MemoryMap_ null but still stores the id, so a repeat call with that id
		/// returns false without searching. Example: current IRIS, call with IRIS_DIN, so MMIrisDin
		/// is found, the MMIris transport is reset and the result is true.
		/// </summary>
		public bool SelectMemMap(DeviceId _id_device)
        {
            if (current_DeviceID != _id_device)
            {
                // Определим выбранный в параметре объект на основе всех карт 
                // задействованных в библиотеке для работы
                MMBaseDevice newMemoryMap = MMBaseDevices.Where(x => x.IdDevice == (uint)_id_device).
                    FirstOrDefault();
                if (MemoryMap_ != newMemoryMap)
                {
                    // Если новая карта памяти не совпадает со старой ...
                    MemoryMap_?.modbusTransport?.ResetSerial();
                }

                MemoryMap_ = newMemoryMap;
                current_DeviceID = _id_device;
            }
			// Reports the state of MemoryMap_ even when nothing changed, e.g. true right after
			// construction for UNKNOWN because the default map is set.
			return MemoryMap_ != null;
		}

        public MMBaseDevice GetMemMap(DeviceId _id_device = DeviceId.UNKNOWN)
        {
			// Если в функцию вызова карта памяти не была определена (_id_device - пустым)
			// то функция вернёт текущий установленный (пустой, если не было вызова CheckDevice)...
			if (_id_device == DeviceId.UNKNOWN)
			{
                // Until a device is identified current_DeviceID is UNKNOWN, so SelectMemMap
                // changes nothing and the constructor's default map comes back.
                SelectMemMap(current_DeviceID);
            }
            else
            {
                // Passing an id switches the shared selection for every later call, not just for
                // this one.
                SelectMemMap(_id_device);
            }

			// Иначе функция вернёт выбранный в теле функции объект
			return MemoryMap_;
        }

		/// <summary>
		/// Opens the working link and binds it to the current map. A name containing ':' is TCP
		/// "host:port", "BLE" is Bluetooth by mac, and anything else is a serial port. Example:
		/// "host:502" gives host and port 502, and a non-numeric port part leaves tcpPort at 0.
		/// When connecting fails, SetSerial is not called. Call it after CheckDevice so that
		/// MemoryMap_ points to the identified model.
		/// </summary>
		public void SetHandlePort(string portName, int addrMb, int baudrate, long mac = 0, int stopBit = 1, int parity = 0)
        {
            bool r = false;

            ITransport serialRead = null;
            if (portName.Contains(':'))
            {
                // IP for TCP connection
                DiscardKeptBle();
                
                string ipStr = portName.Substring(0, portName.IndexOf(':'));
                string portIPStr = portName.Substring(portName.IndexOf(':') + 1);
                int tcpPort = 0;
                int.TryParse(portIPStr, out tcpPort);
                serialRead = new TcpTransport(ipStr, tcpPort);
                r = serialRead.Connect();
                if (r == true)
                {
                    Modbus.Debug_WriteLine(serialRead.ToString() + " Connect");
                }
                else
                {
                    Modbus.Debug_WriteLine(serialRead.ToString() + " ERROR: Can't Connect!");
                }
            }
            else if (portName != "BLE")
            {
                // Стандартный порт
                DiscardKeptBle();

                // 0 stop bits is turned into 1 before the cast to StopBits.
                if (stopBit == 0) stopBit = 1;
                // 8 data bits and 500 ms read and write timeouts; Connect below opens the port.
                serialRead = new SerialTransport(new SerialPort(portName, baudrate, (Parity)parity, 8, (StopBits)stopBit)
                {
                    WriteTimeout = 500,
                    ReadTimeout = 500
                });
                r = serialRead.Connect();
            }
            else
            {
                // BLE. Если после прошлой проверки остался подключённый транспорт
                // с тем же Mac — забираем его вместо создания нового. Иначе
                // сохранённый транспорт сбрасывается и создаётся новый.
                if (TryTakeKeptBle(mac, out serialRead))
                {
                    r = true;
                    Modbus.Debug_WriteLine(serialRead.ToString() + " Reuse");
                }
                else
                {
                    // GetTrasport returns null for mac 0, which leads to the error branch below.
                    serialRead = GetTrasport(portName, baudrate, stopBit, parity, mac);

                    if (serialRead != null)
                    {
                        r = serialRead.Connect();

                        if (r == true)
                        {
                            Modbus.Debug_WriteLine(serialRead.ToString() + " Connect");
                        }
                        else
                        {
                            Modbus.Debug_WriteLine(serialRead.ToString() + " ERROR: Can't Connect!");
                        }
                    }
                    else
                    {
                        Modbus.Debug_WriteLine("BLE ERROR: Can't Create Transport!");
                    }
                }
            }
            if (r == true)
            { 
                // The Modbus address is bound together with the transport, so later SendRequest
                // calls reach that address. This needs a selected map, because MemoryMap_ is used
                // without a null check.
                MemoryMap_.modbusTransport.SetSerial(serialRead, (uint)addrMb);
            }
        }

        /// <summary>
        /// Keeps the caller's list object itself, not a copy, so later changes to it are seen by
        /// FindComPort.
        /// </summary>
        public void SetListBusyComPort(List<string> listBusy)
        {
            portnamesBusy = listBusy;
        }

        /// <summary>
        /// Sends through whatever transport SetHandlePort bound to the currently selected map and
        /// returns that transport's reply bytes.
        /// </summary>
        public byte[] SendRequest(MB_Functions mB_Functions, ushort addrMM, int count, ushort[] val = null) =>
			MemoryMap_.modbusTransport.SendRequest(mB_Functions, addrMM, count, val);

		private delegate byte[] SendRequestThread(MB_Functions mB_Functions, ushort addrMM, int count, ushort[] val);

		List<string> portnamesBusy = new List<string>();
        /// <summary>
        /// Stays UNKNOWN until SelectMemMap is called with a different id.
        /// </summary>
        DeviceId current_DeviceID = DeviceId.UNKNOWN;

        /// <summary>
        /// Find the first system com port. Return true if find
        /// Use for IRIS and NINJA only. Use fix 115200 baudrate
        /// </summary>
        /// <param name="MbAddr"></param>
        /// <returns></returns>
        public bool FindComPort(int MbAddr = 2)
        {
            // Tries ports in the order GetPortNames returns them and stops at the first that
            // identifies, using 115200 baud, 1 stop bit and no parity. CheckDevice closes its
            // probe link, and SetHandlePort then opens the working one.
            var portnames = SerialPort.GetPortNames();
            int baudrate = 115200;
            foreach (var portName in portnames)
            {
                // An exception on one port is swallowed so the scan moves on to the next.
                try
                {
                    //Опрос еще не проверенных COM-портов 
                    if (portnamesBusy.Find(x => x == portName) == null)
                    {
                        if (CheckDevice(portName, MbAddr, baudrate, 1, 0) == true)
                        {
                            SetHandlePort(portName, MbAddr, baudrate);
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                }
            }
            return false;
        }

		/// <summary>
		/// Open\Create Transport. This method DOESN'T connect opened Transport to device.
		/// Use CheckDevice or GetComPort or DiscoverComPort
		/// </summary>
		/// <param name="portName"></param>
		/// <param name="baudrate"></param>
		/// <param name="stopBit"></param>
		/// <param name="parity"></param>
		/// <param name="mac"></param>
		/// <returns></returns>
		public static ITransport GetTrasport(string portName, int baudrate, int stopBit, int parity, long mac = 0)
        {
			// Only builds the transport and does not connect it. ':' is checked before the BLE
			// name, so any name with a colon is TCP. BLE needs a nonzero mac, otherwise null is
			// returned and callers treat that as failure. BLE timeouts are 1000 ms and serial ones
			// 500 ms. stopBit is cast as it is; SetHandlePort, CheckDevice and
			// CheckDeviceAndGetDataCommon turn 0 into 1 first.
			bool isBluetooth = portName == "BLE";
            ITransport serialRead = null;
            if (portName.Contains(':'))
            {
                // IP for TCP connection
                string ipStr = portName.Substring(0, portName.IndexOf(':'));
                string portIPStr = portName.Substring(portName.IndexOf(':') + 1);
				int tcpPort = 0;
                int.TryParse(portIPStr, out tcpPort);
                serialRead = new TcpTransport(ipStr, tcpPort);
            }
            else if (isBluetooth)
            {
                if (mac != 0)
                {
                    serialRead = new BleTransport((ulong)mac);
                    serialRead.setTimeouts(1000, 1000);
                }
            }
            else
            {
                serialRead = new SerialTransport(new SerialPort(portName, baudrate, (Parity)parity, 8, (StopBits)stopBit)
                {
                    WriteTimeout = 500,
                    ReadTimeout  = 500
                });
            }
            return serialRead;
        }

        /// <summary>
        /// Сохранить BLE-транспорт для повторного использования
        /// </summary>
        private void KeepBleTransport(ITransport transport)
        {
            // A different transport already kept is disconnected first; keeping the same instance
            // again leaves it connected.
            if (keptBleTransport != null && keptBleTransport != transport)
            {
                DiscardKeptBle();
            }
            keptBleTransport = transport;
            Modbus.Debug_WriteLine(transport.ToString() + " Keep");
        }

        /// <summary>
        /// Закрыть и забыть сохранённый BLE-транспорт
        /// </summary>
        private void DiscardKeptBle()
        {
            // Errors while disconnecting are swallowed, and the field is cleared in every case.
            if (keptBleTransport == null) return;
            try
            {
                if (keptBleTransport.IsConnected())
                {
                    Modbus.Debug_WriteLine(keptBleTransport.ToString() + " DiscardKeep Disconnect");
                    keptBleTransport.Disconnect();
                }
            }
            catch
            {
            }
            keptBleTransport = null;
        }

        /// <summary>
        /// Забрать сохранённый BLE-транспорт, если он подключён к прибору с тем же Mac
        /// </summary>
        private bool TryTakeKeptBle(long mac, out ITransport transport)
        {
            transport = null;
            BleTransport ble = keptBleTransport as BleTransport;
            // Mac is compared after a cast to long, the type callers pass. Taking the transport
            // clears the field, so a later DiscardKeptBle can't disconnect the link the map now
            // uses.
            if (ble != null && (long)ble.Mac == mac && ble.IsConnected())
            {
                transport = keptBleTransport;
                keptBleTransport = null;
                return true;
            }
            // Any other kept transport is disconnected and the caller creates a new one.
            DiscardKeptBle();
            return false;
        }

		/// <summary>
		/// Connect transport to port and check MB device connection
		/// </summary>
		/// <param name="portName"></param>
		/// <param name="baudrate"></param>
		/// <param name="addrMb"></param>
		/// <param name="stopBit"></param>
		/// <param name="parity"></param>
		/// <returns></returns>
		public bool CheckDevice(string portName, int addrMb, int baudrate, int stopBit = 1, int parity = 0, long mac = 0)
        {
            // Probes on a local transport, not on SerialTransport. On success the inner
            // CheckDevice has already switched the memory map and set its base address. Afterwards
            // only a connected BLE link stays open, held for the next SetHandlePort with the same
            // Mac.
            if (stopBit == 0) stopBit = 1;
            ITransport porttrans = GetTrasport(portName, baudrate, stopBit, parity, mac);
            // null here only for BLE with mac 0.
            if (porttrans == null) return false;

            bool isConnected = CheckDevice(addrMb, ref porttrans);

            // A successful BLE probe whose link is still up replaces any transport kept earlier.
            if (isConnected && porttrans is BleTransport && porttrans.IsConnected())
            {
                // BLE: оставляем транспорт открытым, чтобы следующий
                // SetHandlePort с тем же Mac переиспользовал его.
                KeepBleTransport(porttrans);
            }
            else
            {
                // Serial, TCP или неудачный BLE: закрываем, штатный путь как был.
                DiscardKeptBle();
                // Disconnect errors are swallowed; the result depends only on the identification.
                try
                {
                    if (porttrans.IsConnected())
                    {
                        Modbus.Debug_WriteLine(porttrans.ToString() + " Disconnect");
                        porttrans.Disconnect();
                    }
                }
                catch (Exception e)
                {
                }
            }
            return isConnected;
        }

        /// <summary>
        /// Check is Transport connected Open device
        /// </summary>
        /// <param name="addrMb"></param>
        /// <param name="serialTransport"></param>
        /// <returns></returns>
        public bool CheckDevice(int addrMb, ref ITransport serialTransport)
        {
            // Returns true only when the transport connects, GetId returns an id and a map with
            // that id exists; the map's base address then comes from GetId. The transport is left
            // as it is, connected or not, and closing it is up to the caller.
            bool ret = false;

            // Пробуем открыть порт
			if (serialTransport.Connect() == true)
            {
                Modbus.Debug_WriteLine(serialTransport.ToString() + " Connect");
                // Обновим карту памяти для объектов Iris..., NinjaIris..., NinjaLora если устройство определится
                ushort mbBaseAddr;
                ushort? deviceId = MMBaseDevice.GetId(serialTransport, (uint)addrMb, out mbBaseAddr);
                // A null id leaves the selection unchanged and the result false.
                if (deviceId != null)
                {
                    // The shared map is switched even during a probe, so probing another device
                    // changes which map SendRequest later goes through.
                    if (SelectMemMap((DeviceId)deviceId) == true)
                    {
						MemoryMap_.modbusTransport.MmBaseAddr = mbBaseAddr;
						ret = true;
                    }
                }
            }
            else
            {
                Modbus.Debug_WriteLine(serialTransport.ToString() + " Can't Connect!");
            }
            return ret;
        }

        /// <summary>
        /// Поиск устройства bluetooth 
        /// </summary>
        public DevData CheckDeviceAndGetDataBluetooth(string portName, int addrMb, int baudrate, int stopBit = 1, int parity = 0, int timeoutMs = 1000)
        {
            // Same as CheckDeviceAndGetData except for the default timeout, 1000 ms instead of 250
            // ms, which is passed on to the register read.
            return CheckDeviceAndGetDataCommon(true, portName, addrMb, baudrate, stopBit, parity, timeoutMs);
        }

        /// <summary>
        /// Поиск устройства com port 
        /// </summary>
        public DevData CheckDeviceAndGetData(string portName, int addrMb, int baudrate, int stopBit = 1, int parity = 0, int timeoutMs = 250)
        {
            return CheckDeviceAndGetDataCommon(false, portName, addrMb, baudrate, stopBit, parity, timeoutMs);            
        }
        
        /// <summary>
        /// Поиск устройства com port или bluetooth 
        /// </summary>
        public DevData CheckDeviceAndGetDataCommon(bool IsFindBluetooth, string portName, int addrMb, int baudrate, int stopBit = 1, int parity = 0, int timeoutMs = 250)
        {
            // Resets the selected map's transport, waits 20 ms, opens SerialTransport through
            // OpenComPort, identifies the device and reads its data. The port is closed after
            // identification whether a device was found or not. Returns null if the port does not
            // open or no known device answers.
            DevData ret = null;

            // Обновление сразу порта
            MemoryMap_?.modbusTransport?.ResetSerial();
            Thread.Sleep(20);

            // 0 stop bits becomes 1 here because OpenComPort passes the value through unchanged.
            if (stopBit == 0) stopBit = 1;

            //бывает IsFindBluetooth = true и portName = "COM0"
            if (OpenComPort(portName, baudrate, stopBit, parity) == true)
            {
                ret = IsDefinitionDevice(addrMb, portName, baudrate, stopBit, parity, timeoutMs);

                CloseComPort();
            }
            return ret;
        }

		public DevData CheckDeviceAndGetDataEth(string strIp, int port)
		{
			// Modbus address 1 and baud 115200 are fixed, and the baud only goes into the result.
			// portName is rebuilt as "host:port", e.g. strIp "host" and port 502 give "host:502",
			// the form that SetHandlePort and GetTrasport read as TCP.
			DevData ret = null;
			if (OpenEth(strIp, port) == true)
			{
				int addrMb = 1;
				int baudrate = 115200;
				string portName = strIp + ":" + port.ToString();
				ret = IsDefinitionDevice(addrMb, portName, baudrate);

				CloseEth();
			}
			return ret;
		}

        /// <summary>
        /// Текст ошибки последнего неуспешного подключения в <see cref="OpenComPort"/>:
        /// для BLE — <see cref="BleTransport.LastConnectError"/> его транспорта.
        /// null — подключение удалось. Сбрасывается в начале каждого
        /// <see cref="OpenComPort"/>.
        /// </summary>
        public string LastBleConnectError { get; private set; }

        /// <summary>
        /// Профиль GATT, поднятый последним успешным BLE-подключением
        /// (<see cref="BleTransport.ActiveProfile"/> его транспорта), null — после
        /// <see cref="OpenComPort"/> транспорт не BLE или подключение не удалось.
        /// Сбрасывается в начале каждого <see cref="OpenComPort"/>.
        /// </summary>
        public string LastBleProfile { get; private set; }

        /// <summary>
        /// Open\Create Transport and Connect transport to port
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudrate"></param>
        /// <param name="stopBit"></param>
        /// <param name="parity"></param>
        /// <param name="mac"></param>
        /// <returns></returns>
        public bool OpenComPort(string portName, int baudrate, int stopBit = 1, int parity = 0, long mac = 0)
        {
            // Both diagnostics are cleared first so they describe only this call. The new
            // transport goes into SerialTransport, where IsDefinitionDevice and CloseComPort find
            // it.
            LastBleConnectError = null;
            LastBleProfile = null;
            SerialTransport = GetTrasport(portName, baudrate, stopBit, parity, mac);
            // A null transport comes only from BLE with mac 0.
            if (SerialTransport == null) { LastBleConnectError = "транспорт не создан"; return false; }
            if (SerialTransport.Connect() == true)
            {
                // The profile stays null for serial and TCP transports.
                LastBleProfile = (SerialTransport as BleTransport)?.ActiveProfile;
                return true;
            }
            // На BLE берём текст ошибки транспорта, иначе — общий текст.
            LastBleConnectError = SerialTransport is BleTransport ble
                ? ble.LastConnectError : "Connect вернул false";
            return false;
        }

        /// <summary>
        /// Close Transport
        /// </summary>
        public void CloseComPort()
        {
            // Disconnects only a connected transport, swallows errors and clears SerialTransport
            // in every case, so a second call does nothing.
            try
            {
                if (SerialTransport != null)
                {
                    if (SerialTransport.IsConnected() == true)
                    {
                        SerialTransport.Disconnect();
                        Modbus.Debug_WriteLine(SerialTransport.ToString() + " Close");
                    }
                }
            }
            catch (Exception e)
            {
            }
            SerialTransport = null;
        }

        /// <summary>
        /// Поиск устройства com port или bluetooth (определяем устройство и выбираем карту памяти)
        /// </summary>
        /// <param name="portName"></param>
        public DevData IsDefinitionDevice(int addrMb, string portName, int baudrate, int stopBit = 1, int parity = 0, int timeoutMs = 250)
        {
            // Works on SerialTransport, so OpenComPort or OpenEth must have connected it first.
            // After the map is switched and its base address is stored, each model branch reads 64
            // holding registers from address 256 and fills a DevData. The switch stays in place
            // even when that read fails and null is returned.
            DevData ret = null;

            ushort mbBaseAddr;
            uint? id = MMBaseDevice.GetId(SerialTransport, (uint)addrMb, out mbBaseAddr);
            if (id != null)
            {
                // An id of 0 is treated like no answer: nothing is selected and the result is
                // null.
                if (id != 0)
                {
                    // An id with no listed map makes SelectMemMap return false, so the result is
                    // null.
                    if (SelectMemMap((DeviceId)id) == true)
                    {
                        MemoryMap_.modbusTransport.MmBaseAddr = mbBaseAddr;
                        // В id содержится конкретное, что отвечает на запрос

                        // 0x001A = 26 - это Iris
                        if (id == (ushort)DeviceId.IRIS)
                        {
                            // Значит сюда доберутся только ИРИС-МИ приборы
                            // 256 - стартовый адрес в таблице регистров, 
                            // 64 - кол-во регистров для метода: MB_READ_HOLDING_REGISTERS
                            byte[] buf = MemoryMap_.modbusTransport.SendRequestToPort(ref SerialTransport, (uint)addrMb,
                            MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null, timeoutMs, 3);

                            // A missing reply returns null at once, but the map switch and base
                            // address set above remain.
                            if (buf == null) { return null; }

                            ret = new DevData(DeviceId.IRIS);
                            ret.Id = (uint)id;
                            ret.Name = "ИРИС-МИ";
                            ret.Baudrate = baudrate;
                            ret.AddrMb = addrMb;
                            ret.PortName = portName;
                            ret.Parity = parity;
                            ret.StopBit = stopBit;

                            // The serial number is the double word that Utility.Convert.GetDWord
                            // takes from the reply at offset 2.
                            ret.SerialNum  = Utility.Convert.GetDWord(buf, 2);
                            // GetFastSettings reads the model's whole set; IvaUst.FastSettings
                            // gives, for each DevData slot i, the index in that set to copy from.
                            int[] FastSettings = MemoryMap_.GetFastSettings(ref SerialTransport, (uint)addrMb);

                            for (int i = 0; i < ret.FastSettings.Length; i++)
                            {
                                ret.FastSettings[i] = FastSettings[(int)MemoryMap.MemoryMapDevice.IvaUst.FastSettings[i]];
                            }
                        }
                        // 0x001C = 28 - это IrisNinja
                        else if (id == (uint)DeviceId.IRIS_NINJA)
                        {
                            // Значит сюда доберутся только ИРИС-О приборы

                            // 256 - стартовый адрес в таблице регистров, 
                            // 64 - кол-во регистров для метода: MB_READ_HOLDING_REGISTERS
                            byte[] buf = MemoryMap_.modbusTransport.SendRequestToPort(ref SerialTransport, (uint)addrMb,
                            MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null, timeoutMs, 3);

                            if (buf == null) { return null; }

                            ret = new DevData(DeviceId.IRIS_NINJA);
                            ret.Id = (uint)id;
                            ret.Name = "ИРИС-О";
                            ret.Baudrate = baudrate;
                            ret.AddrMb = addrMb;
                            ret.PortName = portName;
                            ret.Parity = parity;
                            ret.StopBit = stopBit;

                            ret.SerialNum = Utility.Convert.GetDWord(buf, 2);
                            int[] FastSettings = MemoryMap_.GetFastSettings(ref SerialTransport, (uint)addrMb);

                            for (int i = 0; i < ret.FastSettings.Length; i++)
                            {
                                // For this model the slots are copied by position: slot i takes
                                // element i of the map's set.
                                ret.FastSettings[i] = FastSettings[i];
                            }
                        }
                        // 0x0021 = 33 - это IrisDin
                        else if (id == (uint)DeviceId.IRIS_DIN)
                        {
                            // Значит сюда доберутся только ИРИС-DIN приборы

                            // 256 - стартовый адрес в таблице регистров, 
                            // 64 - кол-во регистров для метода: MB_READ_HOLDING_REGISTERS
                            byte[] buf = MemoryMap_.modbusTransport.SendRequestToPort(ref SerialTransport, (uint)addrMb,
                            MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null, timeoutMs, 3);

                            if (buf == null) { return null; }

                            ret = new DevData(DeviceId.IRIS_DIN);
                            ret.Id = (uint)id;
                            ret.Name = "ИРИС-DIN";
                            ret.Baudrate = baudrate;
                            ret.AddrMb = addrMb;
                            ret.PortName = portName;
                            ret.Parity = parity;
                            ret.StopBit = stopBit;

                            ret.SerialNum = Utility.Convert.GetDWord(buf, 2);
                            int[] FastSettings = MemoryMap_.GetFastSettings(ref SerialTransport, (uint)addrMb);

                            for (int i = 0; i < ret.FastSettings.Length; i++)
                            {
                                // Slot order comes from IrisDinUst.FastSettings, as it does from
                                // IvaUst for IRIS.
                                ret.FastSettings[i] = FastSettings[(int)MemoryMap.MemoryMapDevice.IrisDinUst.FastSettings[i]];
                            }
                        }
                        // 0x001D = 29 - это Iris120
                        else if (id == (ushort)DeviceId.IRIS_120)
                        {
              			    // Same sequence as the other models: read the registers, build the
              			    // DevData, and order the fast settings through Iris120Ust.
              			    byte[] buf = MemoryMap_.modbusTransport.SendRequestToPort(ref SerialTransport, (uint)addrMb,
                                MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null, timeoutMs, 3);

                            if (buf == null) { return null; }

                            ret = new DevData(DeviceId.IRIS_120);
                            ret.Id = (uint)id;
                            ret.Name = "ИРИС-120";
                            ret.Baudrate = baudrate;
                            ret.AddrMb = addrMb;
                            ret.PortName = portName;
                            ret.Parity = parity;
                            ret.StopBit = stopBit;

                            ret.SerialNum = Utility.Convert.GetDWord(buf, 2);
                            int[] FastSettings = MemoryMap_.GetFastSettings(ref SerialTransport, (uint)addrMb);

                            for (int i = 0; i < ret.FastSettings.Length; i++)
                            {
                                ret.FastSettings[i] = FastSettings[(int)MemoryMap.MemoryMapDevice.Iris120Ust.FastSettings[i]];
                            }
                        }
                        // 0x001F = 31 - это Iris96
                        else if (id == (ushort)DeviceId.IRIS_BASE)
                        {
                            // Значит сюда доберутся только ИРИС-BASE приборы

                            // 256 - стартовый адрес в таблице регистров, 
                            // 64 - кол-во регистров для метода: MB_READ_HOLDING_REGISTERS
                            byte[] buf = MemoryMap_.modbusTransport.SendRequestToPort(ref SerialTransport, (uint)addrMb,
                            MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null, timeoutMs, 3);

                            if (buf == null) { return null; }
                            ret = new DevData(DeviceId.IRIS_BASE);
                            ret.Id = (uint)id;
                            ret.Name = "ИРИС-96";
                            ret.Baudrate = baudrate;
                            ret.AddrMb = addrMb;
                            ret.PortName = portName;
                            ret.Parity = parity;
                            ret.StopBit = stopBit;

                            ret.SerialNum = Utility.Convert.GetDWord(buf, 2);
                            int[] FastSettings = MemoryMap_.GetFastSettings(ref SerialTransport, (uint)addrMb);

                            for (int i = 0; i < ret.FastSettings.Length; i++)
                            {
                                // Slot order comes from IrisBaseUst.FastSettings.
                                ret.FastSettings[i] = FastSettings[(int)MemoryMap.MemoryMapDevice.IrisBaseUst.FastSettings[i]];
                            }
                        }
                        // 0x001E = 30 - это IrisO2
                        else if (id == (ushort)DeviceId.IRIS_O2)
                        {
              			    byte[] buf = MemoryMap_.modbusTransport.SendRequestToPort(ref SerialTransport, (uint)addrMb,
                                MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null, timeoutMs, 3);

                            if (buf == null) { return null; }

                            ret = new DevData(DeviceId.IRIS_O2);
                            ret.Id = (uint)id;
                            ret.Name = "ИРИС-О2";
                            ret.Baudrate = baudrate;
                            ret.AddrMb = addrMb;
                            ret.PortName = portName;
                            ret.Parity = parity;
                            ret.StopBit = stopBit;

                            ret.SerialNum = Utility.Convert.GetDWord(buf, 2);
                            int[] FastSettings = MemoryMap_.GetFastSettings(ref SerialTransport, (uint)addrMb);

                            for (int i = 0; i < ret.FastSettings.Length; i++)
                            {
                                // Copied by position, like IRIS_NINJA.
                                ret.FastSettings[i] = FastSettings[i];
                            }
                        }
						// 0x0023 = 35 - это IrisSopt
						else if (id == (ushort)DeviceId.IRIS_SOPT)
						{
							// 256 - стартовый адрес в таблице регистров, 
							// 64 - кол-во регистров для метода: MB_READ_HOLDING_REGISTERS
							byte[] buf = MemoryMap_.modbusTransport.SendRequestToPort(ref SerialTransport, (uint)addrMb,
							MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 64, null, timeoutMs, 3);

							if (buf == null) { return null; }
							ret = new DevData(DeviceId.IRIS_SOPT);
							ret.Id = (uint)id;
							ret.Name = "ИРИС-СОПТ";
							ret.Baudrate = baudrate;
							ret.AddrMb = addrMb;
							ret.PortName = portName;
							ret.Parity = parity;
							ret.StopBit = stopBit;

							ret.SerialNum = Utility.Convert.GetDWord(buf, 2);
							int[] FastSettings = MemoryMap_.GetFastSettings(ref SerialTransport, (uint)addrMb);

							for (int i = 0; i < ret.FastSettings.Length; i++)
							{
								// Slot order comes from IrisSoptUst.FastSettings.
								ret.FastSettings[i] = FastSettings[(int)MemoryMap.MemoryMapDevice.IrisSoptUst.FastSettings[i]];
							}
						}
					}
                }
            }
            // Also null when the id has a map but none of the branches above matches it.
            return ret;
        }

		/// <summary>
		/// Создашь объект транспорта
		/// </summary>
		/// <param name="ipStr"></param>
		/// <param name="tcpPort"></param>
		/// <returns></returns>
		public static ITransport GetTrasport(string ipStr, int tcpPort)
		{
			// Only creates the TCP transport; OpenEth connects it.
			return new TcpTransport(ipStr, tcpPort);
		}

		/// <summary>
		/// Открытие tcp соединения
		/// </summary>
		public bool OpenEth(string ipStr, int tcpPort)
		{
			// Stored in SerialTransport so IsDefinitionDevice and CloseEth work on it.
			SerialTransport = GetTrasport(ipStr, tcpPort);
			if (SerialTransport.Connect() == true)
			{
				Modbus.Debug_WriteLine(SerialTransport.ToString() + " Open");
				return true;
			}
			else return false;
		}

		public void CloseEth()
		{
			// TCP uses the same field as a serial port, so it is closed the same way.
			CloseComPort();
		}


	}

}
