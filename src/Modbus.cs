/*
 * Implements a Modbus master that builds request frames, sends them over one ITransport and
 * returns the reply data, with separate paths for serial RTU, Ethernet and BLE transports. The
 * public SendRequest* wrappers pass the stored transport and slave address to SendRequestToPort
 * for the standard register functions, or to SendRequestToPort_fun65 for function 65. Each entry
 * point then dispatches on the transport type to a serial, Eth or Ble variant. Every variant
 * builds its frame with GenerateRequest or GenerateRequest_Fun65, which also store the expected
 * reply length in MbCount for the serial wait loops. It then retries up to a try count and
 * validates replies with the CRC16 in checkResponse, or on Ethernet with a 6-byte transaction
 * header instead. Exchanges on one instance are serialised by the AutoResetEvent MutexIOMb_, which
 * each public send path holds for the whole exchange, while counterSend, counterSucc and
 * counterErr collect per-frame statistics.
 */
using System;
using System.Collections.Generic;
using NLog;
using System.Threading;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Linq;
using System.IO.Ports;
using Modbus.Utility;
using Microsoft.Win32;
using IrisTransport;

namespace Modbus
{
    /// <summary>
    /// Holds one transport, a default slave address and a per-instance send lock; the timeout
    /// extension AdditionalTimeoutMs is static and therefore shared by all instances.
    /// </summary>
    public class Modbus
    {
        /// <summary>
        /// Length of the Ethernet header that replaces the RTU CRC: two bytes of transaction id,
        /// two bytes of protocol id (sent as 0) and two bytes of length. The slave address byte of
        /// the RTU frame follows it and is the first byte the length counts.
        /// </summary>
        private const int MB_TCP_HEADER_LEN = 6;
        /// <summary>
        /// The RTU frame ends in a two-byte CRC16, low byte first; the Ethernet paths strip these
        /// bytes before sending, and checkResponse compares them on receipt.
        /// </summary>
        private const int CRC16_LEN = 2;
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Gates almost every log line in the send paths and in checkResponse; a few error messages
        /// in SendRequestToPort, SendRequestToPortBle and SendRequestToPortEth are written
        /// regardless of this flag.
        /// </summary>
        public bool is_log_enabled = true;
        private delegate bool delThread(uint addrMm, MB_Functions mB_Functions, byte[] buf, uint count);

        /// <summary>
        /// counterSend grows once per frame written, counterSucc once per reply accepted, and
        /// counterErr on most failed or rejected replies; nothing here resets them, so they count
        /// over the life of the instance.
        /// </summary>
        public uint counterSend;
        public uint counterSucc;
        public uint counterErr;

        /// <summary>
        /// Transport used by every SendRequest* wrapper; it is passed by ref to the send paths, and
        /// the Ethernet fun65 path may disconnect and reconnect it.
        /// </summary>
        private ITransport SerialPortActive_;
        public ITransport SerialPortActive
        {
            get { return SerialPortActive_; }
        }

        /// <summary>
        /// Recorded by GenerateRequest for the last frame it built.
        /// </summary>
        private MB_Functions MbFuncReq;
        /// <summary>
        /// Expected byte length of the reply to the last frame built, set by GenerateRequest or
        /// GenerateRequest_Fun65 and read by the send loops. Being an instance field, it is only
        /// consistent while the send lock is held, and a nested fun65 call overwrites it. Example:
        /// reading 10 holding registers sets 10*2+5 = 25 (address, function, byte count, 20 data
        /// bytes, two CRC bytes).
        /// </summary>
        private int MbCount;
        private UInt16 AddrMMReq;
        /// <summary>
        /// Default slave address used by SendRequest, SendRequest2 and SendRequest_fun65; only its
        /// low byte reaches the wire, since the frame builders cast it to byte.
        /// </summary>
        private UInt32 AddrMb_;
        /// <summary>
        /// Incremented before each Ethernet frame and expected back in the reply header; as a
        /// ushort it wraps from 65535 to 0. The fun65 Ethernet path takes a new id per try,
        /// SendRequestToPortEth one per chunk shared by all retries of that chunk.
        /// </summary>
        private ushort MbTcpTransactionId = 0;

        /// <summary>
        /// Signals the send lock from outside a send, so a thread blocked in WaitOne can proceed;
        /// an AutoResetEvent has no owner, so any thread may do this. Exceptions, such as the
        /// ObjectDisposedException a disposed event throws, are swallowed.
        /// </summary>
        public void ReleaseMutex()
        {
            if (MutexIOMb_ != null)
            {
                try
                {
                    MutexIOMb_.Set();
                }
                catch
                {

                }
            }
        }
        public uint AddrMb
        {
            get { return AddrMb_; }
        }

        /// <summary>
        /// Changes only the default address; the transport stays as it is.
        /// </summary>
        public void SetAddrMb(uint val)
        {
            AddrMb_ = val;
        }

        // MmBaseAddr is the modbus register address to pass for index 0,
        // any other address given to SendRequest() and family are shifted 
        // by this amount. This is useful for example when integrating certain
        // devices with lower or higher base offsets.
        public ushort MmBaseAddr = 0;

        /// <summary>
        /// Used as a lock rather than a signal: it is created signalled, WaitOne takes it and Set
        /// returns it. An AutoResetEvent lets one waiter through per Set and is not reentrant,
        /// which is why the nested fun65 requests call the method that does not wait on it.
        /// </summary>
        private AutoResetEvent MutexIOMb_ = new AutoResetEvent(true);
        /// <summary>
        /// Extra reply wait in milliseconds read from the registry; being static, every constructor
        /// call reloads it for all instances at once.
        /// </summary>
        private static int AdditionalTimeoutMs = 0;

        /// <summary>
        /// Reads the AdditionalTimeout value under HKEY_CURRENT_USER\MT\KIWI. A missing key makes
        /// OpenSubKey return null so the chained call throws, and a value that is not a DWORD fails
        /// the (int) unboxing; both land in the catch and give 0, as does a missing value.
        /// </summary>
        private static int GetAdditionalTimeoutReg()
        {
            try
            {
                object objResult = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("MT").OpenSubKey("KIWI").GetValue("AdditionalTimeout");
                if (objResult == null)
                {
                    return 0;
                }
                else
                {
                    return (int)objResult;
                }

            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Leaves the transport null, so GetTransportType reports Serial and SerialIsOpen returns
        /// false until SetSerial supplies a transport.
        /// </summary>
        public Modbus()
        {
            AdditionalTimeoutMs = GetAdditionalTimeoutReg();
        }

        /// <summary>
        /// Reports Serial when no transport is set, so callers see a serial default before
        /// SetSerial.
        /// </summary>
        public TransportType GetTransportType()
        {
            if (SerialPortActive_ != null)
            {
                return SerialPortActive_.Type;
            }
            return TransportType.Serial;
        }

        /// <summary>
        /// A null transport is ignored and leaves the field null; the registry timeout is loaded
        /// either way.
        /// </summary>
        public Modbus(ITransport serialPortActive)
        {
            if (serialPortActive != null)
            {
                SerialPortActive_ = serialPortActive;
            }
            AdditionalTimeoutMs = GetAdditionalTimeoutReg();
        }

        /// <summary>
        /// Chains to the one-argument constructor, which has already loaded the timeout; the
        /// address is stored even when the transport is null, unlike in SetSerial.
        /// </summary>
        public Modbus(ITransport serialPortActive, uint addrMb)
            : this(serialPortActive)
        {
            AddrMb_ = addrMb;
            AdditionalTimeoutMs = GetAdditionalTimeoutReg();
        }

        /// <summary>
        /// Only the Eth type counts; a null transport gives false.
        /// </summary>
        public bool IsTransportType_Eth()
        {
            if (SerialPortActive_ != null && SerialPortActive_.Type == TransportType.Eth)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Goes through the property, so a transport must already be set; ResetSerial performs the
        /// same disconnect with a null check and also releases the send lock.
        /// </summary>
        public void Disconnect()
        {
            SerialPortActive.Disconnect();
        }

        /// <summary>
        /// Serial transports with a port give the port name; any other transport gives its ToString
        /// text, and no transport gives an empty string.
        /// </summary>
        public string GetSerialPortName()
        {
            SerialTransport st = SerialPortActive_ as SerialTransport;
            if (st != null && st.serialPort != null)
            {
                return st.serialPort.PortName;
            }
            return SerialPortActive_?.ToString() ?? "";
        }

        /// <summary>
        /// Null for a transport that is not a SerialTransport, or when none is set.
        /// </summary>
        public SerialPort GetSetialPort()
        {
            return (SerialPortActive_ as SerialTransport)?.serialPort;
        }

        /// <summary>
        /// A null transport leaves both the transport and the address unchanged.
        /// </summary>
        public void SetSerial(ITransport serialPortActive, uint addrMb)
        {
            if (serialPortActive != null)
            {
                SerialPortActive_ = serialPortActive;
                AddrMb_ = addrMb;
            }
        }

        /// <summary>
        /// Caller-info helpers: the compiler fills the default argument with the caller's line,
        /// file or member name. __FUNC__ tags log lines with the name of the sending method.
        /// </summary>
        private static int __LINE__([CallerLineNumber] int lineNumber = 0) { return lineNumber; }
        private static string __FILE__([CallerFilePath] string fileName = "") { return fileName; }
        private static string __FUNC__([CallerMemberName] string funcName = "") { return funcName; }
        /// <summary>
        /// Current local time with milliseconds.
        /// </summary>
        private static String __TIME__() { return DateTime.Now.ToString("HH:mm:ss.fff"); }

        /// <summary>
        /// All diagnostic output of this class goes through here at NLog Info level.
        /// </summary>
        public static void Debug_WriteLine(string str)
        {
            Logger.Info(str);
        }

        /// <summary>
        /// Frees the send lock and drops the connection. It sets the event whether or not this
        /// thread holds it, so a thread blocked waiting for the lock can proceed.
        /// </summary>
        public void ResetSerial()
        {
            if (is_log_enabled)
            {
                Debug_WriteLine(SerialPortActive_?.ToString() + " " + __FUNC__());
            }
            // ПРОВЕРКА mutex'a
            if (MutexIOMb_ != null)
            {
                try
                {
                    MutexIOMb_.Set();
                }
                catch
                {

                }
            }
            // The disconnect follows the release of the lock; a null transport is skipped.
            SerialPortActive_?.Disconnect();
        }

        /// <summary>
        /// False when no transport is set.
        /// </summary>
        public bool SerialIsOpen()
        {
            if (SerialPortActive_?.IsConnected() ?? false)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// After this, WaitOne in the send paths throws ObjectDisposedException, while ReleaseMutex
        /// and ResetSerial swallow their errors.
        /// </summary>
        public void Dispose()
        {
            MutexIOMb_.Dispose();
        }

        /// <summary>
        /// Opens the given port and reports whether it is open afterwards; any exception from Open
        /// gives false. The port is logged before the try, so serialPort must not be null.
        /// </summary>
        public bool OpenComPort(ref SerialPort serialPort, string portName, int addrMb, int baudrate)
        {
            if (is_log_enabled)
            {
                Debug_WriteLine(serialPort.ToString() + " " + __FUNC__() + ": " + portName);
            }
            try
            {
                serialPort.Open();
                if (serialPort.IsOpen == true)
                {
                    return true;
                }

            }
            catch (Exception ex)
            {
            }
            return false;
        }

        // Format:[<addr2:1b>FUNC_65<addrMM:2b><count:1b>]<data1><data2> ... <datacount><CRC16>
        private byte[] GenerateRequest_Fun65(uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, byte[] val)
        {
            // Size is address, function, two address bytes, a length byte, count data bytes and
            // the CRC; for count 5 that is 1+1+2+1+5+2 = 12 bytes. val must hold at least count
            // bytes and may be null only when count is 0.
            byte[] buf = new byte[1 + 1 + 2 + 1 + count + 2];
            int i = 0;
            buf[i++] = (byte)addrMb;
            buf[i++] = (byte)mB_Functions;
            // The reply length is not known before its header arrives: 0xFF keeps the serial wait
            // loop waiting until the 5-byte reply header is in and gives the real size.
            MbCount = 0xFF;
            // Only the low byte of addrMM is sent, followed by a zero; for 0xF1 the frame carries
            // F1 00.
            buf[i++] = (byte)((addrMM) & 0xFF);
            buf[i++] = 0;
            buf[i++] = (byte)count;
            for (int ii = 0; ii < count; ii++)
            {
                buf[i++] = val[ii];
            }

            // CRC16 over everything written so far, appended low byte first, which is the order
            // checkResponse reads back.
            UInt16 crc16 = Crc.crc16(buf, (uint)i);
            buf[i++] = (byte)((crc16) & 0x00FF);
            buf[i++] = (byte)((crc16 & 0xFF00) >> 8);

            return buf;
        }
        // Format:[<addr2:1b>FUNC_16<addrMM:2b><count:2b><count*2:1b>]<data1><data2> ... <datacount><CRC16>
        // Format:[<addr2:1b>FUNC_6 <addrMM:2b><val:2b>]<CRC16>
        // Format:[<addr2:1b>FUNC_3 <addrMM:2b><count:2b>]<CRC16>
        private byte[] GenerateRequest(uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null)
        {
            // The fixed part is address, function, two address bytes, two count or value bytes and
            // the CRC, 8 bytes; write multiple adds a byte count and two bytes per register.
            // Example: reading 10 registers gives 8 bytes, writing 3 registers gives 6+7+2 = 15.
            byte[] buf = new byte[1 + 1 + 2 + 2 + ((mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS) ? (count * 2 + 1) : 0) + 2];
            try
            {
                // Expected reply size: for reads it is address, function, byte count, two bytes
                // per register and CRC, so 3 registers give 3*2+5 = 11. Both write functions
                // expect an 8-byte echo of address, function, start address, value or count, and
                // CRC.
                MbCount = ((count * 2) + 5);
                if (mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS)
                {
                    MbCount = 8;
                }
                if (mB_Functions == MB_Functions.MB_WRITE_SINGLE_REGISTER)
                {
                    MbCount = 8;
                }
                MbFuncReq = mB_Functions;
                AddrMMReq = addrMM;
                int i = 0;
                buf[i++] = (byte)addrMb;
                buf[i++] = (byte)mB_Functions;
                switch (mB_Functions)
                {
                    case MB_Functions.MB_WRITE_SINGLE_REGISTER:
                        {
                            if (val != null)
                            {
                                // Register address and value go high byte first, as Modbus
                                // requires, while the CRC below goes low byte first.
                                buf[i++] = (byte)((addrMM & 0xFF00) >> 8);
                                buf[i++] = (byte)((addrMM) & 0xFF);
                                buf[i++] = (byte)((val[0] & 0xFF00) >> 8);
                                buf[i++] = (byte)((val[0]) & 0xFF);
                            }
                        }
                        break;
                    case MB_Functions.MB_WRITE_MULTIPLE_REGISTERS:
                        {
                            if (val != null)
                            {
                                buf[i++] = (byte)((addrMM & 0xFF00) >> 8);
                                buf[i++] = (byte)((addrMM) & 0xFF);
                                buf[i++] = (byte)((count & 0xFF00) >> 8);
                                buf[i++] = (byte)((count) & 0xFF);
                                // The byte count field is a single byte; every caller splits
                                // transfers into chunks of at most 117 registers, so this value is
                                // at most 234.
                                buf[i++] = (byte)((count * 2));
                                for (int ii = 0; ii < count; ii++)
                                {
                                    buf[i++] = (byte)((val[ii] & 0xFF00) >> 8);
                                    buf[i++] = (byte)((val[ii]) & 0xFF);
                                }
                            }
                        }
                        break;
                    case MB_Functions.MB_READ_HOLDING_REGISTERS:
                        {
                            buf[i++] = (byte)((addrMM & 0xFF00) >> 8);
                            buf[i++] = (byte)((addrMM) & 0xFF);
                            buf[i++] = (byte)((count & 0xFF00) >> 8);
                            buf[i++] = (byte)((count) & 0xFF);
                        }
                        break;
                    case MB_Functions.MB_READ_COILS:
                        break;
                    case MB_Functions.MB_READ_DISCRETE_INPUTS:
                        break;
                    case MB_Functions.MB_READ_INPUT_REGISTERS:
                        break;
                    case MB_Functions.MB_WRITE_SINGLE_COIL:
                        break;
                }
                // The CRC is placed directly after the last byte written, at index i.
                UInt16 crc16 = Crc.crc16(buf, (uint)i);
                buf[i++] = (byte)((crc16) & 0x00FF);
                buf[i++] = (byte)((crc16 & 0xFF00) >> 8);
            }
            catch
            {

            }
            return buf;
        }
        // addrMb<FUNC_65><DataLength><DataBuffer>
        // ackMb<FUNC_65><DataLength><DataBuffer>
        // addrMb<FUNC_65><0>
        // timeWaitResponse_ms - время ожидания ответа
        // return data
        private byte[] SendRequestToPort_fun65WithOutMutex(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int CountTry = 3)
        {
            // Runs without taking the send lock: SendRequestToPort_fun65 holds it around this
            // call, and the long-transfer loops below call back into this method while it is still
            // held.
            if (serial == null)
            {
                return null;
            }
            // ethernet modbus tcp
            if (serial.Type == TransportType.Eth)
            {
                // The Ethernet and BLE paths read whole replies through the transport, so the
                // byte-polling loop below serves only serial ports.
                return SendRequestToPort_fun65WithOutMutexEth(ref serial, addrMb, mB_Functions, addrMM, count, val, timeWaitResponse_ms, CountTry);
            }
            if (serial is BleTransport)
            {
                return SendRequestToPort_fun65WithOutMutexBle(ref serial, addrMb, mB_Functions, addrMM, count, val, timeWaitResponse_ms, CountTry);
            }
            // serial
            if (serial.Type == TransportType.Serial && ((SerialTransport)serial).serialPort.BaudRate <= 28800)
            {
                // Slow serial links at 28800 baud or less get double the wait, so 1000 ms becomes
                // 2000 ms at 19200 baud.
                timeWaitResponse_ms *= 2;
            }

            // Building the frame also sets MbCount to 0xFF, which the wait loop below relies on
            // until the reply header is parsed.
            byte[] bufOut = GenerateRequest_Fun65(addrMb, mB_Functions, addrMM, count, val);
            byte[] bufInResponse = null;

            bool bSuccRead = false;
            // Retries up to CountTry times until bSuccRead is set. bSuccRead becomes true as soon
            // as a reply passes the CRC check, so any continue after that point ends the loop
            // instead of resending.
            for (int iTry = 0; (iTry < CountTry) && (!bSuccRead); iTry++)
            {
                try
                {
                    // A closed transport returns what has been collected so far, which is null
                    // unless an earlier try stored a payload.
                    if (serial.IsConnected())
                    {
                        // Stale bytes are discarded before writing so that parsing starts at the
                        // slave's answer to this frame.
                        serial.DiscardInBuf();
                        serial.Write(bufOut, 0, bufOut.Length);
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + $" Send:{BitConverter.ToString(bufOut)}");
                        }
                    }
                    else
                    {
                        return bufInResponse;
                    }
                }
                catch (Exception ex)
                {
                    return bufInResponse;
                }
                counterSend++;
                bool bErrTimeOut = false;
                if (serial.IsConnected())
                {
                    // The first five reply bytes are read into bufAnswerHeader once available;
                    // expectedChunkSizeAvailable then counts them, because they no longer show up
                    // in BytesToRead.
                    byte[] bufAnswerHeader = new byte[5];
                    Stopwatch sw = new Stopwatch();
                    int expectedChunkSizeAvailable = 0;
                    // Waits until header bytes already taken plus bytes still buffered reach
                    // MbCount, which is 0xFF before the header and afterwards 5 + 2 + the word at
                    // header index 3, that is header plus CRC plus the announced length; a word of
                    // 12 gives 19.
                    while (serial.IsConnected() && ((((SerialTransport)serial).serialPort.BytesToRead + expectedChunkSizeAvailable) < MbCount)) // timeWaitResponse_ms 
                    {
                        // Start on a running Stopwatch does nothing, so the timer measures from
                        // the first pass of the loop.
                        sw.Start();
                        // Только если есть хотя бы 5 байт - начало заголовка
                        if ((((SerialTransport)serial).serialPort.BytesToRead + expectedChunkSizeAvailable) >= 5)
                        {
                            // The header is read only once so its bytes are not consumed twice;
                            // expectedChunkSizeAvailable becomes 5 even if the Read returned fewer
                            // bytes, in which case MbCount stays 0xFF.
                            if (expectedChunkSizeAvailable == 0)
                            {
                                // Читать один раз
                                if ((serial.Read(bufAnswerHeader, 0, 5)) == 5)
                                {
                                    // Set packet size
                                    MbCount = 5 + 2 + Utility.Convert.GetWord(bufAnswerHeader, 3);
                                }
                                expectedChunkSizeAvailable = 5;
                            }
                        }
                        // On timeout the loop is left in every case. Only a busy exception header,
                        // the function byte with 0x80 set and exception code 6, marks bErrTimeOut
                        // and gives back this try through iTry-- so the same frame is resent. Any
                        // other timeout falls through and parses whatever bytes arrived.
                        if (sw.ElapsedMilliseconds >= timeWaitResponse_ms)
                        {
                            sw.Stop();
                            if (bufAnswerHeader.Length == 5 && bufAnswerHeader[1] == (bufOut[1] | 0x80) && bufAnswerHeader[2] == 6)
                            {
                                // Во время выполнения операции получен ответ: 00 E7 06 и требуется: 31 78 E70100 0402004E020A02. Нужно ожидать окончание операции, например для чтения конфигурации при перезагрузке!!
                                // Повтор приводил к следующей ошибке: "Rcv:00-E7-06" и требуется "31-78-E7-01-00-04-02-00-4E-02-0A-02"
                                // Перечитать записанные данные и сравнить их
                                iTry--;
                                bErrTimeOut = true;
                            }
                            break;
                        }
                        // Polls every millisecond instead of blocking in Read, so the header can
                        // be picked up as soon as five bytes are in.
                        Thread.Sleep(1);
                    }
                    if (bErrTimeOut == false)
                    {
                        // Takes everything still buffered after the header as the rest of the
                        // reply.
                        var size = (uint)(serial.Type == TransportType.Serial ? ((SerialTransport)serial).serialPort.BytesToRead : 255);
                        if (size != 0)
                        {
                            try
                            {
                                // The reply buffer holds the header followed by the remaining
                                // bytes. When the header was read the rest goes after it,
                                // otherwise from index 0, and length counts only the bytes
                                // actually filled.
                                byte[] bufAnswer = new byte[bufAnswerHeader.Length + size];
                                Buffer.BlockCopy(bufAnswerHeader, 0, bufAnswer, 0, bufAnswerHeader.Length);
                                // Читать байты что есть
                                var length = serial.Read(bufAnswer, expectedChunkSizeAvailable, (int)size) + expectedChunkSizeAvailable;
                                // bSuccRead is set from the CRC check itself, before the length
                                // checks below run.
                                if ((bSuccRead = checkResponse(bufAnswer, (uint)length)) == true)
                                {
                                    counterSucc++;
                                    // Byte 4 is the payload length counting the flag byte at index
                                    // 5, so the data is cnt-1 bytes from index 6, and the check
                                    // rejects a cnt pointing past the bytes received. Example: cnt
                                    // 4 in an 11-byte reply gives data at 6..8 and passes, since
                                    // 6+4-1 = 9 is not above 11.
                                    int cnt = bufAnswer[4];
                                    if (cnt < 1 || 2 + 1 + 1 + 1 + 1 + cnt - 1 > length)
                                    {
                                        // continue ends the retry loop here because bSuccRead is
                                        // already true, so the method returns bufInResponse as it
                                        // stands.
                                        counterErr++;
                                        continue;
                                    }
                                    // Flag bit 0x80 clear means the whole answer fits in this
                                    // frame; both branches end with the copied payload, the
                                    // continue only because bSuccRead already stops the loop.
                                    if ((bufAnswer[5] & 0x80) == 0)
                                    {
                                        bufInResponse = new byte[cnt - 1];
                                        Buffer.BlockCopy(bufAnswer, 2 + 1 + 1 + 1 + 1, bufInResponse, 0, cnt - 1);
                                        if (bufInResponse.Length == 0)
                                        {
                                            return bufInResponse;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    // A set flag bit starts a long transfer: bytes 6..9 hold the
                                    // total size read with Utility.Convert.GetDWordInd, and the
                                    // first 244 data bytes follow from index 10, so this frame
                                    // must hold at least 254 bytes or the copy throws into the
                                    // catch below. The result starts with all 244 bytes even if
                                    // the total is smaller.
                                    bufInResponse = new byte[244];
                                    uint str_size = (uint)Utility.Convert.GetDWordInd(bufAnswer, 2 + 1 + 1 + 1 + 1);
                                    Buffer.BlockCopy(bufAnswer, 2 + 1 + 1 + 1 + 1 + 4, bufInResponse, 0, 244);
                                    List<byte> ls = new List<byte>(bufInResponse);
                                    int Chunk = 244;
                                    // Fetches the rest in pieces of at most 210 bytes; each
                                    // request to address 0xF1 carries four bytes from
                                    // Utility.Convert.GetByte(Chunk) as the offset and a fifth
                                    // byte with the piece length. Example: a total of 600, with
                                    // full replies, asks offset 244 length 210, then offset 454
                                    // length 146, and stops at 600.
                                    while (str_size > Chunk)
                                    {
                                        byte[] bufCont = new byte[5];
                                        byte[] Addr = Utility.Convert.GetByte(Chunk);
                                        Buffer.BlockCopy(Addr, 0, bufCont, 0, Addr.Length);
                                        bufCont[4] = (byte)((str_size - Chunk < 210) ? (str_size - Chunk) : 210);
                                        // Calls the non-locking method because the lock is already
                                        // held; an AutoResetEvent is not reentrant, so the locking
                                        // wrapper would block this thread indefinitely. The nested
                                        // call also overwrites MbCount.
                                        byte[] bufIn1 = SendRequestToPort_fun65WithOutMutex(ref serial, addrMb, MB_Functions.MB_USER_FUNCTION_65, 0xF1, 5, bufCont);
                                        // A missing or too short piece abandons the whole transfer
                                        // with null; from each piece's payload the first four
                                        // bytes are dropped before the rest is appended, and Chunk
                                        // advances by what actually arrived.
                                        if (bufIn1 == null || bufIn1.Length <= 4)
                                        {
                                            return null;
                                        }
                                        Chunk += bufIn1.Length - 4;
                                        byte[] bufIn2 = new byte[bufIn1.Length - 4];
                                        Buffer.BlockCopy(bufIn1, 4, bufIn2, 0, bufIn2.Length);
                                        ls.AddRange(bufIn2);
                                    }
                                    // Once the total is reached, a final request to 0xF1 with
                                    // count 0 and no data is sent; its reply is ignored.
                                    SendRequestToPort_fun65WithOutMutex(ref serial, addrMb, MB_Functions.MB_USER_FUNCTION_65, 0xF1, 0, null);
                                    return ls.ToArray();
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions while reading or parsing, such as a frame too short
                                // for the 244-byte copy, count as errors; another try follows only
                                // if the CRC check had not yet passed.
                                counterErr++;
                            }
                        }
                    }
                    else
                    {
                        // The busy case lands here; its try was already given back by iTry--.
                        counterErr++;
                    }
                }
                else
                {
                    // The connection dropped after writing, so nothing is read on this try.
                    counterErr++;
                }
            }
            // Null when no try produced a payload.
            return bufInResponse;
        }

        // Runs Modbus over ethernet on the target.
        // Uses modbus header MBTcp instead of classic CRC16 footer.
        private byte[] SendRequestToPort_fun65WithOutMutexEth(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int CountTry = 3)
        {
            // Guards against a direct call with a non-Ethernet transport.
            if (serial == null || serial.Type != TransportType.Eth)
            {
                return null;
            }

            // The RTU frame is built as for serial, then its CRC is dropped and the 6-byte header
            // put in front of it.
            byte[] bufOut = GenerateRequest_Fun65(addrMb, mB_Functions, addrMM, count, val);
            byte[] bufInResponse = null;

            // lenMbTcpData counts address, function and data, which is what the header length
            // field carries; for count 5 the 12-byte RTU frame gives 10, and the packet is 16
            // bytes.
            int lenMbTcpData = bufOut.Length - CRC16_LEN;
            byte[] bufMbTcpPacket = new byte[MB_TCP_HEADER_LEN + lenMbTcpData];
            Array.Copy(bufOut, 0, bufMbTcpPacket, MB_TCP_HEADER_LEN, lenMbTcpData);

            // Construct MB TCP Packet
            bufMbTcpPacket[2] = 0;
            bufMbTcpPacket[3] = 0;
            // Length field, high byte first; the protocol id bytes 2 and 3 stay 0, and the reply
            // must carry 0 there as well.
            bufMbTcpPacket[4] = (byte)(lenMbTcpData >> 8);
            bufMbTcpPacket[5] = (byte)lenMbTcpData;

            bool bSuccRead = false;
            for (int iTry = 0; (iTry < CountTry) && (!bSuccRead); iTry++)
            {
                // A new transaction id on every try, so a late reply to an earlier try fails the
                // id check below.
                int tcpTransactionId = ++MbTcpTransactionId;
                bufMbTcpPacket[0] = (byte)(tcpTransactionId >> 8);
                bufMbTcpPacket[1] = (byte)tcpTransactionId;

                try
                {
                    if (serial.IsConnected())
                    {
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Snd: " + BitConverter.ToString(bufMbTcpPacket));
                        }
                        // Discarding input first keeps a late reply from an earlier try out of
                        // this read.
                        serial.DiscardInBuf();
                        serial.Write(bufMbTcpPacket, 0, bufMbTcpPacket.Length);
                    }
                    else
                    {
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: SERIAL NOT CONNECTED!");
                        }
                        return bufInResponse;
                    }
                }
                catch (Exception ex)
                {
                    if (is_log_enabled)
                    {
                        Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: WRITE EXCEPTION!");
                    }
                    return bufInResponse;
                }

                counterSend++;

                if (serial.IsConnected())
                {
                    byte[] bufMbTcpReplyHeader = new byte[MB_TCP_HEADER_LEN];
                    // The transport's own read timeout bounds the header read; there is no polling
                    // loop as on serial.
                    serial.setReadTimeout(timeWaitResponse_ms);
                    int headerReadLen = serial.Read(bufMbTcpReplyHeader, 0, bufMbTcpReplyHeader.Length);
                    if (is_log_enabled)
                    {
                        if (headerReadLen > 0)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: " + BitConverter.ToString(bufMbTcpReplyHeader, 0, headerReadLen));
                        }
                    }

                    // A short header read skips both branches, so the try ends without
                    // reconnecting and the loop resends.
                    if (headerReadLen == bufMbTcpReplyHeader.Length)
                    {
                        // Parse MB TCP FC3 Response Headers
                        int tcpTidRx = (bufMbTcpReplyHeader[0] << 8) | bufMbTcpReplyHeader[1];
                        int tcpPidRx = (bufMbTcpReplyHeader[2] << 8) | bufMbTcpReplyHeader[3];
                        int tcpContentLen = (bufMbTcpReplyHeader[4] << 8) | bufMbTcpReplyHeader[5];

                        // The reply is accepted only with the same transaction id, protocol id 0
                        // and a content length from 3 to 254.
                        if (tcpTidRx == tcpTransactionId && tcpPidRx == 0 && (tcpContentLen >= 3) && (tcpContentLen < 255))
                        {
                            // bSuccRead is set before the content is read, so every break or
                            // continue below ends the loop; only a short or mismatching header
                            // leads to another try.
                            bSuccRead = true;
                            byte[] bufMbTcpReplyData = new byte[tcpContentLen];
                            var response_length = serial.Read(bufMbTcpReplyData, 0, bufMbTcpReplyData.Length);
                            if (is_log_enabled)
                            {
                                if (response_length > 0)
                                {
                                    Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: " + BitConverter.ToString(bufMbTcpReplyData, 0, response_length));
                                }
                            }
                            
                            // The content is the RTU frame without its CRC, so the serial offsets
                            // apply: byte 4 is the length, byte 5 the flag, data from index 6.
                            // Content shorter than 6 bytes ends the method with null.
                            if (response_length < MB_TCP_HEADER_LEN)
                            {
                                break;
                            }
                            int byteCountInFrame = bufMbTcpReplyData[4];
                            // A reply with flag bit 0x80 set is not parsed on this path and gives
                            // null.
                            if ((bufMbTcpReplyData[5] & 0x80) != 0)
                            {
                                break;
                            }
                            // The cnt-1 data bytes must fit in what was read; with
                            // MB_TCP_HEADER_LEN equal to 6 this is the same bound as the serial
                            // check.
                            if (byteCountInFrame < 1 || MB_TCP_HEADER_LEN + byteCountInFrame - 1 > response_length)
                            {
                                break;
                            }
                            bufInResponse = new byte[byteCountInFrame - 1];
                            Buffer.BlockCopy(bufMbTcpReplyData, MB_TCP_HEADER_LEN, bufInResponse, 0, byteCountInFrame - 1);
                            
                            if (bufInResponse.Length == 0)
                            {
                                return bufInResponse;
                            }
                            else
                            {
                                // continue ends the loop because bSuccRead is true, returning the
                                // payload.
                                continue;
                            }
                        }
                        else
                        {
                            if (is_log_enabled)
                            {
                                Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: Not Valid Header! Reconnect");
                            }
                            // Reconnect
                            serial.Disconnect();
                            // After a mismatching header the connection is dropped and reopened
                            // after 500 ms, so the next try runs on a new connection.
                            Thread.Sleep(500);
                            serial.Connect();
                        }
                    }
                }
                else
                {
                    // On this path counterErr counts only a lost connection; bad headers and short
                    // reads are logged but not counted.
                    counterErr++;
                    if (is_log_enabled)
                    {
                        Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: Not connected!");
                    }
                }
            }
            return bufInResponse;
        }

        // addrMb<FUNC_65><DataLength><DataBuffer>
        // ackMb<FUNC_65><DataLength><DataBuffer>
        // addrMb<FUNC_65><0>
        // timeWaitResponse_ms - время ожидания ответа
        // return data
        private byte[] SendRequestToPort_fun65(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int CountTry = 3)
        {
            // Waits without a timeout, unlike SendRequestToPort; the finally releases the lock
            // also when the inner method throws.
            MutexIOMb_.WaitOne();
            try
            {
                return SendRequestToPort_fun65WithOutMutex(ref serial, addrMb, mB_Functions, addrMM, count, val, timeWaitResponse_ms, CountTry);
            }
            finally
            {
                MutexIOMb_.Set();
            }
        }

        // addrMb<FUNC><addrMM><count>
        // ackMb<FUNC><addrMM><count><count*2><data_count[1]_highByte>
        // addrMb<FUNC><addrMM><count><count*2><data_count[1]_highByte>
        // timeWaitResponse_ms - время ожидания ответа
        // return data
        public byte[] SendRequestToPort(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, UInt16 _addrMM, int count, UInt16[] val = null, int timeWaitResponse_ms = 500, int CountTry = 3)
        {
            // The base offset is applied once, before dispatch, so the Ethernet and BLE paths get
            // the shifted address too; the sum is cut to 16 bits, so MmBaseAddr 1 with address
            // 0xFFFF gives 0.
            UInt16 addrMM = (UInt16)(MmBaseAddr + _addrMM);
            
            if (serial == null)
            {
                return null;
            }
            
            // ethernet modbus tcp
            if (serial.Type == TransportType.Eth)
            {
                // The Ethernet and BLE paths take the lock and add AdditionalTimeoutMs themselves,
                // so neither is done before this dispatch.
                return SendRequestToPortEth(ref serial, addrMb, mB_Functions, addrMM, count, val, timeWaitResponse_ms, CountTry);
            }
            if (serial is BleTransport)
            {
                return SendRequestToPortBle(ref serial, addrMb, mB_Functions, addrMM, count, val, timeWaitResponse_ms, CountTry);
            }
            
            // serial com
            if (serial.Type == TransportType.Serial && ((SerialTransport)serial).serialPort.BaudRate <= 28800)
            {
                timeWaitResponse_ms *= 2;
            }
            // Example: 500 ms at 9600 baud becomes 1000 ms plus the registry extra; the lock wait
            // below is six times that, 6000 ms with no extra.
            timeWaitResponse_ms += AdditionalTimeoutMs;
            
            int c = count;
            // If another send holds the lock longer than this, the call gives up with null without
            // touching the port.
            if (!MutexIOMb_.WaitOne(timeWaitResponse_ms * 6))
            {
                return null;
            }
            byte[] AllBufIn = null;
            byte[] bufOut;
            byte[] bufIn = null;
            int addrOffset = 0;
            // Splits the transfer into chunks of at most 117 registers, each sent as its own frame
            // at addrMM plus its offset; 117 keeps a read reply at 5+234 = 239 bytes. Example:
            // count 300 gives chunks of 117 at offset 0, 117 at offset 117 and 66 at offset 234.
            while (c > 0)
            {
                int cc = c;
                addrOffset = count - c;
                if (c > 117)
                {
                    cc = 117;
                    c -= 117;
                }
                else
                {
                    c = 0;
                }

                // в массиве data находится count cлов данных, которые нужно записать в память модуля начиная с адреса mm
                UInt16[] cell = null;
                // For writes each chunk gets its own slice of val, so val must hold at least count
                // values.
                if (val != null)
                {
                    cell = new UInt16[cc];
                    Array.Copy(val, addrOffset, cell, 0, cc);
                }
                // Building the frame resets MbCount to this chunk's reply size, which the wait
                // loop below compares against.
                bufOut = GenerateRequest(addrMb, mB_Functions, (UInt16)(addrMM + addrOffset), cc, cell);
                // послать запрос в порт

                bool SuccRead = false;
                bool LocalErr = false;
                // Each chunk has its own CountTry tries; when they run out the outer loop still
                // moves on to the next chunk, and the failed chunk's bytes stay zero in the
                // result.
                for (int iTry = 0; (iTry < CountTry) && (!SuccRead); iTry++)
                {
                    try
                    {
                        if (serial.IsConnected())
                        {
                            if (is_log_enabled)
                            {
                                Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Snd: " + BitConverter.ToString(bufOut));
                            }
                            serial.DiscardInBuf();
                            serial.Write(bufOut, 0, bufOut.Length);
                        }
                        else
                        {
                            // Every early return sets the lock first, because the Set at the end
                            // of the method is skipped.
                            MutexIOMb_.Set();
                            if (is_log_enabled)
                            {
                                Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: SERIAL NOT CONNECTED!");
                            }
                            return AllBufIn;
                        }
                    }
                    catch (Exception ex)
                    {
                        MutexIOMb_.Set();
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: WRITE EXCEPTION!");
                        }
                        return AllBufIn;
                    }

                    counterSend++;
                    LocalErr = false;
                    if (serial.IsConnected())
                    {
                        if (serial.Type == TransportType.Serial)
                        {
                            Stopwatch sw = new Stopwatch();
                            try
                            {
                                // ожидать необходимый объем
                                while (serial.IsConnected() && (((SerialTransport)serial).serialPort.BytesToRead < MbCount)) // timeWaitResponse_ms 
                                {
                                    // The stopwatch starts on the first pass and keeps running;
                                    // BytesToRead is polled every millisecond until MbCount bytes
                                    // are in or the wait runs out.
                                    sw.Start();
                                    if (sw.ElapsedMilliseconds >= timeWaitResponse_ms)
                                    {
                                        sw.Stop();
                                        // Во время выполнения операции получен ответ: 00 E7 06 и требуется: 31 78 E70100 0402004E020A02. Нужно ожидать окончание операции, например для чтения конфигурации при перезагрузке!!
                                        // Повтор приводил к следующей ошибке: "Rcv:00-E7-06" и требуется "31-78-E7-01-00-04-02-00-4E-02-0A-02"
                                        // Перечитать записанные данные и сравнить их
                                        if (((SerialTransport)serial).serialPort.BytesToRead == 5)
                                        {
                                            byte[] Ackm = new byte[5];
                                            int CountBuf = serial.Read(Ackm, 0, 5);
                                            if (is_log_enabled)
                                            {
                                                if (CountBuf > 0)
                                                {
                                                    Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: " + BitConverter.ToString(Ackm, 0, CountBuf));
                                                }
                                            }
                                            // Only the third byte is checked here, not the
                                            // function bit; when it is 6 the try is given back so
                                            // the frame is resent without using up a try.
                                            if (Ackm[2] == 6)
                                            {
                                                iTry--;
                                            }
                                        }
                                        // Any timeout sets LocalErr, which sends the rest of this
                                        // try to the reading-out branch below.
                                        LocalErr = true;
                                        break;
                                    }
                                    Thread.Sleep(1);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A thread abort releases the lock and returns null at once; other
                                // exceptions only count an error.
                                if (ex is ThreadAbortException)
                                {
                                    MutexIOMb_.Set();
                                    return null;
                                }
                                counterErr++;
                            }
                        }

                        if (LocalErr == false)
                        {
                            // Once MbCount bytes are in, the reply is taken as everything
                            // buffered, which may be more than MbCount.
                            UInt32 bytesToRead = 0;
                            if (serial.Type == TransportType.Serial)
                            {
                                try
                                {
                                    bytesToRead = (UInt32)(serial.IsConnected() ? ((SerialTransport)serial).serialPort.BytesToRead : 0);
                                }
                                catch (Exception ex)
                                {
                                    if (ex is ThreadAbortException)
                                    {
                                        MutexIOMb_.Set();
                                        return null;
                                    }
                                    counterErr++;
                                }
                            }
                            else
                            {
                                bytesToRead = 256;
                            }

                            if (bytesToRead != 0)
                            {
                                try
                                {
                                    bufIn = new byte[bytesToRead];

                                    var response_length = serial.IsConnected() ? serial.Read(bufIn, 0, (int)bytesToRead) : 0;
                                    if (is_log_enabled)
                                    {
                                        if (response_length > 0)
                                        {
                                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: " + BitConverter.ToString(bufIn, 0, response_length));
                                        }
                                    }

                                    // A set high bit in the function byte marks a Modbus exception
                                    // reply. The result becomes the fixed marker FF FF 80,
                                    // replacing any chunks collected so far, and SuccRead stays
                                    // false so the frame is resent.
                                    if (bufIn.Length > 2 && (bufIn[1] & 0x80) > 0)
                                    {
                                        AllBufIn = new byte[3] { 0xFF, 0xFF, 0x80 };
                                    }
                                    else
                                    {
                                        // Function 65 skips the length gate; every other function
                                        // needs at least MbCount bytes before the CRC is checked.
                                        if (mB_Functions == MB_Functions.MB_USER_FUNCTION_65 || MbCount <= response_length)
                                        {
                                            if (checkResponse(bufIn, (uint)response_length) == true)
                                            {
                                                // Holding-register reads must be exactly 5 + 2*cc
                                                // bytes long, so 10 registers need 25; anything else
                                                // is discarded and resent without counting an error.
                                                if (mB_Functions == MB_Functions.MB_READ_HOLDING_REGISTERS && response_length != 5 + 2 * cc)
                                                {
                                                    Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: Read " + response_length + ", expected " + (5 + 2 * cc));
                                                    serial.DiscardInBuf();
                                                    continue;
                                                }
                                                SuccRead = true;
                                                counterSucc++;
                                                // The result is allocated on the first successful
                                                // chunk as count*2 zeroed bytes and is kept for the
                                                // later chunks.
                                                if (AllBufIn == null)
                                                {
                                                    AllBufIn = new byte[count * 2];
                                                }
                                                // Data bytes start at index 3, after address,
                                                // function and byte count, and land at addrOffset*2;
                                                // the second chunk of a 300-register read writes 234
                                                // bytes from byte 234. For writes the 8-byte echo is
                                                // copied by the same rule, so the result then holds
                                                // echo bytes, not register values.
                                                System.Buffer.BlockCopy(bufIn, 3, AllBufIn, addrOffset * 2, Math.Min(bufIn.Length - 3, cc * 2));
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (ex is ThreadAbortException)
                                    {
                                        MutexIOMb_.Set();
                                        return null;
                                    }
                                    counterErr++;
                                }
                            }
                        }
                        else
                        {
                            
                            // After a timeout, whatever did arrive is read out and logged; this
                            // branch always counts an error and leaves SuccRead false.
                            try
                            {
                                uint bytesToRead = (uint)(serial.IsConnected() ? ((SerialTransport)serial).serialPort.BytesToRead : 0);
                                bufIn = new byte[bytesToRead];

                                var response_length = serial.IsConnected() ? serial.Read(bufIn, 0, (int)bytesToRead) : 0;
                                if (is_log_enabled)
                                {
                                    if (response_length > 0)
                                    {
                                        Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: " + BitConverter.ToString(bufIn, 0, response_length));
                                    }
                                    else
                                    {
                                        Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: TIMEOUT");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }

                            counterErr++;
                        }
                    }
                    else
                    {
                        counterErr++;
                    }
                }
            }
            // Released once every chunk has had its tries.
            MutexIOMb_.Set();

            // Null if no chunk succeeded; otherwise the exception marker or count*2 bytes with
            // zeros for the chunks that failed.
            return AllBufIn;
        }
        
        // MB_READ_HOLDING_REGISTERS byte response legth checking added:
        // addrMb<FUNC><addrMM><count>
        // ackMb<FUNC><addrMM><count><count*2><data_count[1]_highByte>
        // addrMb<FUNC><addrMM><count><count*2><data_count[1]_highByte>
        private byte[] SendRequestToPortBle(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null, int timeWaitResponse_ms = 500, int CountTry = 3)
        {
            // Serves BLE transports: there is no baud-based doubling, and each reply is taken from
            // one Read of up to 256 bytes bounded by the read timeout.
            if (serial == null )
            {
                return null;
            }

            // Adds the registry extra; the lock wait is six times the result, as on serial.
            timeWaitResponse_ms += AdditionalTimeoutMs;

            int c = count;
            if (!MutexIOMb_.WaitOne(timeWaitResponse_ms * 6))
            {
                return null;
            }
            byte[] AllBufIn = null;
            int addrOffset = 0;
            // Same 117-register chunking and per-chunk tries as SendRequestToPort.
            while (c > 0)
            {
                int cc = c;
                addrOffset = count - c;
                if (c > 117)
                {
                    cc = 117;
                    c -= 117;
                }
                else
                {
                    c = 0;
                }

                // в массиве data находится count cлов данных, которые нужно записать в память модуля начиная с адреса mm
                UInt16[] cell = null;
                if (val != null)
                {
                    cell = new UInt16[cc];
                    Array.Copy(val, addrOffset, cell, 0, cc);
                }
                byte [] bufOut = GenerateRequest(addrMb, mB_Functions, (UInt16)(addrMM + addrOffset), cc, cell);
                // послать запрос в порт

                bool SuccRead = false;
                for (int iTry = 0; (iTry < CountTry) && (!SuccRead); iTry++)
                {
                    try
                    {
                        if (!serial.IsConnected())
                        {
                            MutexIOMb_.Set();
                            if (is_log_enabled)
                            {
                                Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: SERIAL NOT CONNECTED!");
                            }
                            return AllBufIn;
                        }
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + $": Snd: {BitConverter.ToString(bufOut)}");
                        }
                        serial.DiscardInBuf();
                        // Each try resets the transport's read timeout to the current wait before
                        // the frame is written.
                        serial.setReadTimeout(timeWaitResponse_ms);
                        serial.Write(bufOut, 0, bufOut.Length);
                    }
                    catch
                    {
                        MutexIOMb_.Set();
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: WRITE EXCEPTION!");
                        }
                        return AllBufIn;
                    }

                    counterSend++;
                    byte[] bufIn = new byte[256];
                    int response_length = 0;
                    try
                    {
                        response_length = serial.Read(bufIn, 0 , bufIn.Length);
                    }
                    catch (Exception ex)
                    {
                        // A thread abort releases the lock and returns null; any other read
                        // failure counts an error and resends.
                        if (ex is ThreadAbortException)
                        {
                            MutexIOMb_.Set();
                            return null;
                        }
                        counterErr++;
                        continue;
                    }

                    if (is_log_enabled)
                    {
                        if (response_length > 0)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: " + BitConverter.ToString(bufIn, 0, response_length));
                        }
                        else
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: TIMEOUT");
                        }
                    }

                    // An empty read is treated as a timeout: it counts an error and the frame is
                    // resent.
                    if (response_length <= 0)
                    {
                        counterErr++;
                        continue;
                    }
                    // A set high bit in the function byte marks an exception reply; the frame is
                    // resent either way, because SuccRead stays false.
                    if (response_length > 2 && (bufIn[1] & 0x80) > 0)
                    {
                        // Признак исключения - только когда повторов больше нет, иначе прочитанные части сохраняются
                        if (iTry == CountTry - 1)
                        {
                            AllBufIn = new byte[3] { 0xFF, 0xFF, 0x80 };
                        }
                        continue;
                    }
                    // Same length gate as on serial, but response_length is what the single Read
                    // returned, not the 256-byte buffer size.
                    if (mB_Functions == MB_Functions.MB_USER_FUNCTION_65 || MbCount <= response_length)
                    {
                        if (checkResponse(bufIn, (uint)response_length) == false)
                        {
                            counterErr++;
                            continue;
                        }
                        if (mB_Functions == MB_Functions.MB_READ_HOLDING_REGISTERS && response_length != 5 + 2 * cc)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: Read " + response_length + ", expected " + (5 + 2 * cc));
                            serial.DiscardInBuf();
                            continue;
                        }
                        SuccRead = true;
                        counterSucc++;
                        // Also replaces a 3-byte exception marker left by an earlier chunk with a
                        // fresh zeroed array, which drops the chunks stored before it; the marker
                        // therefore survives only if no later chunk succeeds.
                        if (AllBufIn == null || AllBufIn.Length != count * 2)
                        {
                            AllBufIn = new byte[count * 2];
                        }
                        // Copies by response_length rather than the buffer size, so the unused
                        // tail of the 256-byte buffer is not taken as data.
                        System.Buffer.BlockCopy(bufIn, 3, AllBufIn, addrOffset * 2, Math.Min(response_length - 3, cc * 2));
                    }
                    else
                    {
                        counterErr++;
                    }
                }
            }
            MutexIOMb_.Set();

            return AllBufIn;
        }
        
        // addrMb<FUNC_65><DataLength><DataBuffer>
        // ackMb<FUNC_65><DataLength><DataBuffer>
        // addrMb<FUNC_65><0>
        // timeWaitResponse_ms - время ожидания ответа
        // return data
        private byte[] SendRequestToPort_fun65WithOutMutexBle(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int CountTry = 3)
        {
            // Same reply layout and long-transfer handling as the serial fun65 path, but the whole
            // reply comes from one Read of up to 256 bytes.
            if (serial == null)
            {
                return null;
            }
            byte[] bufOut = GenerateRequest_Fun65(addrMb, mB_Functions, addrMM, count, val);
            byte[] bufInResponse = null;

            bool bReply = false;
            // bReply, like bSuccRead on serial, is set on a CRC match, so any continue after that
            // point ends the loop.
            for (int iTry = 0; (iTry < CountTry) && (!bReply); iTry++)
            {
                try
                {
                    if (!serial.IsConnected())
                    {
                        return bufInResponse;
                    }
                    serial.DiscardInBuf();
                    serial.setReadTimeout(timeWaitResponse_ms);
                    serial.Write(bufOut, 0, bufOut.Length);
                    if (is_log_enabled)
                    {
                        Debug_WriteLine(serial.ToString() + $" Send:{BitConverter.ToString(bufOut)}");
                    }
                }
                catch (Exception ex)
                {
                    return bufInResponse;
                }
                counterSend++;
                
                byte[] bufIn = new byte[256];

                int response_length = 0;
                try
                {
                    response_length = serial.Read(bufIn, 0, bufIn.Length);
                }
                catch (Exception ex)
                {
                    // A failed Read counts an error and the frame is resent; thread aborts get no
                    // special handling here.
                    counterErr++;
                    continue;
                }

                // Fewer than 6 bytes cannot reach the flag byte, so the try counts an error and
                // the loop resends.
                if (response_length < 6)
                {
                    counterErr++;
                }
                else
                {
                    if (is_log_enabled)
                    {
                        Debug_WriteLine(serial.ToString() + $" Rcv:{BitConverter.ToString(bufIn, 0, response_length)}");
                    }

                    if (checkResponse(bufIn, (uint)response_length) == true)
                    {
                        bReply = true;
                        counterSucc++;
                        int cnt = bufIn[4];
                        if (cnt < 1 || 2 + 1 + 1 + 1 + 1 + cnt - 1 > response_length)
                        {
                            counterErr++;
                            continue;
                        }
                        if ((bufIn[5] & 0x80) == 0)
                        {
                            bufInResponse = new byte[cnt - 1];
                            Buffer.BlockCopy(bufIn, 2 + 1 + 1 + 1 + 1, bufInResponse, 0, cnt - 1);
                            // Both the break and the continue end the loop with this payload,
                            // since bReply is already true.
                            if (bufInResponse.Length == 0)
                            {
                                break;
                            }
                            continue;
                        }
                        // bufIn is always 256 bytes, so the 244-byte copy from index 10 does not
                        // throw even when the reply is shorter.
                        bufInResponse = new byte[244];
                        uint str_size = (uint)Utility.Convert.GetDWordInd(bufIn, 2 + 1 + 1 + 1 + 1);
                        Buffer.BlockCopy(bufIn, 2 + 1 + 1 + 1 + 1 + 4, bufInResponse, 0, 244);
                        List<byte> ls = new List<byte>(bufInResponse);
                        int Chunk = 244;
                        while (str_size > Chunk)
                        {
                            byte[] bufCont = new byte[5];
                            byte[] Addr = Utility.Convert.GetByte(Chunk);
                            Buffer.BlockCopy(Addr, 0, bufCont, 0, Addr.Length);
                            bufCont[4] = (byte)((str_size - Chunk < 210) ? (str_size - Chunk) : 210);
                            // Goes through the dispatching method, which routes a BleTransport
                            // back into this method, still under the caller's lock.
                            byte[] bufIn1 = SendRequestToPort_fun65WithOutMutex(ref serial, addrMb, MB_Functions.MB_USER_FUNCTION_65, 0xF1, 5, bufCont);
                            if (bufIn1 == null || bufIn1.Length <= 4)
                            {
                                return null;
                            }
                            Chunk += bufIn1.Length - 4;
                            byte[] bufIn2 = new byte[bufIn1.Length - 4];
                            Buffer.BlockCopy(bufIn1, 4, bufIn2, 0, bufIn2.Length);
                            ls.AddRange(bufIn2);
                        }
                        SendRequestToPort_fun65WithOutMutex(ref serial, addrMb, MB_Functions.MB_USER_FUNCTION_65, 0xF1, 0, null);
                        return ls.ToArray();
                    }
                    else
                    {
                        counterErr++;
                        continue;
                    }
                }
            }
            return bufInResponse;
        }
        
        // ethernet
        // addrMb<FUNC><addrMM><count>
        // ackMb<FUNC><addrMM><count><count*2><data_count[1]_highByte>
        // addrMb<FUNC><addrMM><count><count*2><data_count[1]_highByte>
        private byte[] SendRequestToPortEth(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null, int timeWaitResponse_ms = 500, int CountTry = 3)
        {
            // Standard register functions over Ethernet: replies are judged by the header and
            // their length only, with no CRC.
            if (serial == null)
            {
                return null;
            }

            // Adds the registry extra here, because SendRequestToPort dispatches before adding it.
            timeWaitResponse_ms += AdditionalTimeoutMs;

            int c = count;
            if (!MutexIOMb_.WaitOne(timeWaitResponse_ms * 6))
            {
                Debug_WriteLine(serial.ToString() + " " + __FUNC__() + "mutex timeout!");
                return null;
            }
            byte[] AllBufIn = null;
            byte[] bufOut;
            byte[] bufIn = null;
            int addrOffset = 0;
            while (c > 0)
            {
                int cc = c;
                addrOffset = count - c;
                if (c > 117)
                {
                    cc = 117;
                    c -= 117;
                }
                else
                {
                    c = 0;
                }

                // в массиве data находится count cлов данных, которые нужно записать в память модуля начиная с адреса mm
                UInt16[] cell = null;
                if (val != null)
                {
                    cell = new UInt16[cc];
                    Array.Copy(val, addrOffset, cell, 0, cc);
                }
                bufOut = GenerateRequest(addrMb, mB_Functions, (UInt16)(addrMM + addrOffset), cc, cell);

                int lenMbTcpData = bufOut.Length - CRC16_LEN; // remove CRC16
                byte[] bufMbTcpPacket = new byte[MB_TCP_HEADER_LEN + lenMbTcpData];
                Array.Copy(bufOut, 0, bufMbTcpPacket, MB_TCP_HEADER_LEN, lenMbTcpData);

                // Construct MB TCP Packet
                int tcpTransactionId = ++MbTcpTransactionId;
                // The transaction id is taken once per chunk, before the try loop, so every retry
                // of a chunk sends the same id and a late reply to an earlier try still matches.
                bufMbTcpPacket[0] = (byte)(tcpTransactionId >> 8);
                bufMbTcpPacket[1] = (byte)tcpTransactionId;
                bufMbTcpPacket[2] = 0;
                bufMbTcpPacket[3] = 0;
                bufMbTcpPacket[4] = (byte)(lenMbTcpData >> 8);
                bufMbTcpPacket[5] = (byte)lenMbTcpData;

                bool SuccRead = false;
                for (int iTry = 0; (iTry < CountTry) && (!SuccRead); iTry++)
                {
                    try
                    {
                        if (serial.IsConnected())
                        {
                            if (is_log_enabled)
                            {
                                Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Snd: " + BitConverter.ToString(bufMbTcpPacket));
                            }
                            serial.DiscardInBuf();
                            serial.Write(bufMbTcpPacket, 0, bufMbTcpPacket.Length);
                        }
                        else
                        {
                            MutexIOMb_.Set();
                            if (is_log_enabled)
                            {
                                Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: SERIAL NOT CONNECTED!");
                            }
                            return AllBufIn;
                        }
                    }
                    catch (Exception ex)
                    {
                        MutexIOMb_.Set();
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: WRITE EXCEPTION!");
                        }
                        return AllBufIn;
                    }

                    counterSend++;
                    if (serial.IsConnected())
                    {
                        byte[] bufMbTcpReplyHeader = new byte[MB_TCP_HEADER_LEN];
                        // Each try sets the read timeout, which then bounds both the header read
                        // and the content read.
                        serial.setReadTimeout(timeWaitResponse_ms);
                        int headerReadLen = serial.Read(bufMbTcpReplyHeader, 0, bufMbTcpReplyHeader.Length);
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: " + BitConverter.ToString(bufMbTcpReplyHeader, 0, headerReadLen));
                        }

                        // A short header, or one that does not match, is only logged and the loop
                        // resends; this path does not reconnect.
                        if (headerReadLen == bufMbTcpReplyHeader.Length)
                        {
                            // Parse MB TCP FC3 Response Headers
                            int tcpTidRx = (bufMbTcpReplyHeader[0] << 8) | bufMbTcpReplyHeader[1];
                            int tcpPidRx = (bufMbTcpReplyHeader[2] << 8) | bufMbTcpReplyHeader[3];
                            int tcpContentLen = (bufMbTcpReplyHeader[4] << 8) | bufMbTcpReplyHeader[5];

                            if (tcpTidRx == tcpTransactionId && tcpPidRx == 0 && (tcpContentLen >= 3) && (tcpContentLen < 255))
                            {
                                byte[] bufRxData = new byte[tcpContentLen];
                                var response_length = serial.Read(bufRxData, 0, bufRxData.Length);
                                if (is_log_enabled)
                                {
                                    Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": Rcv: " + BitConverter.ToString(bufRxData, 0, response_length));
                                }

                                // MbCount includes the two CRC bytes the TCP content lacks, hence
                                // the +2. Example: 10 registers give MbCount 25 and content of 23
                                // bytes (address, function, byte count, 20 data), and 23+2 = 25
                                // passes.
                                if (mB_Functions == MB_Functions.MB_USER_FUNCTION_65 || MbCount <= response_length + 2)
                                {
                                    SuccRead = true;
                                    counterSucc++;
                                    if (AllBufIn == null)
                                    {
                                        AllBufIn = new byte[count * 2];
                                    }
                                    // Data starts at index 3 as on serial; the copy length comes
                                    // from the header's content length, capped at this chunk's
                                    // cc*2 bytes.
                                    System.Buffer.BlockCopy(bufRxData, 3, AllBufIn, addrOffset * 2, Math.Min(tcpContentLen - 3, cc * 2));
                                }
                                else if (is_log_enabled)
                                {
                                    Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: MbCount " + MbCount + " > sizeRead " + (response_length + 2));
                                }
                            }
                            else if (is_log_enabled)
                            {
                                Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: Not Valid Header!");
                            }
                        }
                    }
                    else
                    {
                        // Only a lost connection is counted as an error on this path.
                        counterErr++;
                        if (is_log_enabled)
                        {
                            Debug_WriteLine(serial.ToString() + " " + __FUNC__() + ": ERROR: Not connected!");
                        }
                    }
                }
            }
            MutexIOMb_.Set();

            return AllBufIn;
        }

        /// <summary>
        /// Uses the stored slave address with the timeouts chosen by SendRequestAddr.
        /// </summary>
        public byte[] SendRequest(MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null)
        {
            return SendRequestAddr(AddrMb_, mB_Functions, addrMM, count, val);
        }

        /// <summary>
        /// Writes get 2000 ms and 4 tries instead of 500 ms and 3. SendRequestToPort may double the
        /// wait at slow baud and then adds the registry extra, so a write at 19200 baud waits 4000
        /// ms plus the extra.
        /// </summary>
        public byte[] SendRequestAddr(uint mbAddr, MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null)
        {
            int timeWaitResponse_ms = 500;
            int iTryCount = 3;
            if (mB_Functions == MB_Functions.MB_WRITE_SINGLE_REGISTER ||
                mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS)
            {
                timeWaitResponse_ms += 1500;
                iTryCount += 1;
            }
            return SendRequestToPort(ref SerialPortActive_, mbAddr, mB_Functions, addrMM, count, val, timeWaitResponse_ms, iTryCount);
        }

        /// <summary>
        /// Passes the caller's timeout and try count straight through; the default here is 2 tries,
        /// not 3.
        /// </summary>
        public byte[] SendRequest2(MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null, int timeWaitResponse_ms = 500, int countTry = 2)
        {
            return SendRequestToPort(ref SerialPortActive_, AddrMb_, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
        }

        /// <summary>
        /// The fun65 paths never add AdditionalTimeoutMs themselves, so it is added here; the 249
        /// and 248 fun65 wrappers don't add it.
        /// </summary>
        public byte[] SendRequest_fun65(MB_Functions mB_Functions, UInt16 addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int countTry = 2)
        {
            timeWaitResponse_ms += AdditionalTimeoutMs;
            return SendRequestToPort_fun65(ref SerialPortActive_, AddrMb_, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
        }

        /// <summary>
        /// Same as SendRequest2 but with slave address 249 and defaults of 1000 ms and 3 tries; the
        /// registry extra is still added inside SendRequestToPort.
        /// </summary>
        public byte[] SendRequestAddr249(MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null, int timeWaitResponse_ms = 1000, int countTry = 3)
        {
            return SendRequestToPort(ref SerialPortActive_, 249, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
        }
        /// <summary>
        /// Same as SendRequestAddr249 with slave address 248.
        /// </summary>
        public byte[] SendRequestAddr248(MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null, int timeWaitResponse_ms = 1000, int countTry = 3)
        {
            return SendRequestToPort(ref SerialPortActive_, 248, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
        }
        /// <summary>
        /// Fixed slave address 249 through the locking fun65 path; the wait is used as given,
        /// without the registry extra.
        /// </summary>
        public byte[] SendRequestAddr249_fun65(MB_Functions mB_Functions, UInt16 addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int countTry = 3)
        {
            return SendRequestToPort_fun65(ref SerialPortActive_, 249, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
        }
        /// <summary>
        /// Same as SendRequestAddr249_fun65 with slave address 248.
        /// </summary>
        public byte[] SendRequestAddr248_fun65(MB_Functions mB_Functions, UInt16 addrMM, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int countTry = 3)
        {
            return SendRequestToPort_fun65(ref SerialPortActive_, 248, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
        }

        /// <summary>
        /// Verifies the CRC16 over the first count bytes of buf, which may be longer, as with the
        /// fixed 256-byte BLE buffers. A count of zero, below two or above buf.Length fails without
        /// logging.
        /// </summary>
        public bool checkResponse(byte[] buf, uint count)
        {
            if (count == 0)
            { //timeout over
                return false;
            }
            if (count < CRC16_LEN || count > buf.Length)
            {
                return false;
            }
            UInt16 crc16f = Crc.crc16(buf, count - CRC16_LEN);
            // The received CRC is stored low byte first, so trailing bytes 0x34 0x12 read as
            // 0x1234.
            UInt16 crc16r = (UInt16)((buf[count - 1] << 8) | buf[count - 2]);
            bool crc16 = (crc16f == crc16r);
            if (is_log_enabled)
            {
                Debug_WriteLine("Read:" + BitConverter.ToString(buf, 0, (int)count));
                Debug_WriteLine("CRC" + (crc16 ? ": OK" : ": ERR"));
            }
            return crc16;
        }

        /// <summary>
        /// Shows the address and the transport text only while the transport reports connected;
        /// otherwise a fixed text is returned.
        /// </summary>
        public override string ToString()
        {
            string strText = string.Empty;
            if (this.SerialIsOpen())
            {
                strText = string.Format("Адрес{0},{1}", AddrMb_, SerialPortActive_.ToString());
            }
            else
            {
                strText = "не активен";
            }
            return strText;
        }
    }
}
