/*
 * STAND-IN for an instrument: none is attached to these machines. A Modbus slave that holds a
 * register image and does the real work on it.
 *   --addr N             its Modbus address; it answers it and the service addresses 248 and 249
 *   --reg ADDR=v1,v2,... loads registers from ADDR on (repeatable; values decimal or 0x hex)
 *   --text FILE          the bytes that user function 65 returns
 *   --busy K             its K-th request gets exception 6 (busy), as during a long operation
 *   --serial PATH        Modbus RTU with CRC on a serial line (one end of a socat pty pair)
 *   --tcp PORT           Modbus TCP on 127.0.0.1
 *   --ble PORT           RTU frames over TCP on 127.0.0.1, carried by stubs/BleTransport.cs
 * Function 3 reads the image, 6 and 16 write into it, 65 returns the text (the long form with its
 * continuation requests at 0xF1 when the text does not fit one frame); any other code gets
 * exception 1. It prints "ready" once every link listens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Utility;
using Convert = Modbus.Utility.Convert;

namespace IrisDevice
{
    public static class Program
    {
        // Сколько байт текста функции 65 несёт один кадр
        private const int TextChunk = 244;
        private const byte AddrCont = 0xF1;

        private static readonly ushort[] regs = new ushort[65536];
        private static readonly object sync = new object();
        private static byte addrMb = 1;
        private static byte[] text = new byte[0];
        private static int busyAt;
        private static int requests;

        public static void Main(string[] args)
        {
            List<Action> links = new List<Action>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string val = args[i + 1];
                switch (args[i])
                {
                    case "--addr": addrMb = byte.Parse(val); break;
                    case "--reg": LoadRegs(val); break;
                    case "--text": text = File.ReadAllBytes(val); break;
                    case "--busy": busyAt = int.Parse(val); break;
                    case "--serial": links.Add(OpenSerial(val)); break;
                    case "--tcp": links.Add(Listen(int.Parse(val), ServeTcp)); break;
                    case "--ble": links.Add(Listen(int.Parse(val), ServeRtu)); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            foreach (Action link in links)
            {
                new Thread(() => link()).Start();
            }
            Console.WriteLine("ready");
        }

        private static void LoadRegs(string arg)
        {
            string[] parts = arg.Split('=');
            int addr = ParseNum(parts[0]);
            foreach (string v in parts[1].Split(','))
            {
                regs[addr++] = (ushort)ParseNum(v);
            }
        }

        private static int ParseNum(string s)
        {
            return s.StartsWith("0x") ? System.Convert.ToInt32(s.Substring(2), 16) : int.Parse(s);
        }

        private static Action OpenSerial(string path)
        {
            SerialPort port = new SerialPort(path, 115200);
            port.Open();
            return () => ServeRtu(port.BaseStream);
        }

        private static Action Listen(int tcpPort, Action<Stream> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, tcpPort);
            listener.Start();
            return () =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    new Thread(() => serve(client.GetStream())).Start();
                }
            };
        }

        // RTU: кадр заканчивается там, где сходится CRC; мусор перед кадром отбрасывается
        private static void ServeRtu(Stream s)
        {
            List<byte> rx = new List<byte>();
            byte[] buf = new byte[512];
            int n;
            while ((n = Read(s, buf)) > 0)
            {
                rx.AddRange(new ArraySegment<byte>(buf, 0, n));
                byte[] all = rx.ToArray();
                for (int start = 0; start + 4 <= all.Length; start++)
                {
                    int len = all.Length - start;
                    byte[] frame = Slice(all, start, len);
                    if (Crc.crc16(frame, (uint)len) != 0)
                    {
                        continue;
                    }
                    rx.Clear();
                    byte[] reply = Answer(frame, len - 2);
                    if (reply != null)
                    {
                        byte[] outFrame = new byte[reply.Length + 2];
                        reply.CopyTo(outFrame, 0);
                        ushort crc = Crc.crc16(reply, (uint)reply.Length);
                        outFrame[reply.Length] = (byte)crc;
                        outFrame[reply.Length + 1] = (byte)(crc >> 8);
                        s.Write(outFrame, 0, outFrame.Length);
                    }
                    break;
                }
                if (rx.Count > 512)
                {
                    rx.Clear();
                }
            }
        }

        // Modbus TCP: заголовок MBAP (6 байт), затем адрес и PDU той длины, что в нём указана
        private static void ServeTcp(Stream s)
        {
            byte[] header = new byte[6];
            while (ReadAll(s, header, 6))
            {
                int len = Convert.GetWord(header, 4);
                byte[] req = new byte[len];
                if (!ReadAll(s, req, len))
                {
                    break;
                }
                byte[] reply = Answer(req, len);
                if (reply != null)
                {
                    byte[] outFrame = new byte[6 + reply.Length];
                    Array.Copy(header, outFrame, 4);
                    outFrame[4] = (byte)(reply.Length >> 8);
                    outFrame[5] = (byte)reply.Length;
                    reply.CopyTo(outFrame, 6);
                    s.Write(outFrame, 0, outFrame.Length);
                }
            }
        }

        private static int Read(Stream s, byte[] buf)
        {
            try
            {
                return s.Read(buf, 0, buf.Length);
            }
            catch (IOException)
            {
                return 0;
            }
        }

        private static bool ReadAll(Stream s, byte[] buf, int count)
        {
            try
            {
                s.ReadExactly(buf, 0, count);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is EndOfStreamException)
            {
                return false;
            }
        }

        // req: адрес, функция, данные (без CRC); null - запрос не этому прибору
        private static byte[] Answer(byte[] req, int len)
        {
            byte unit = req[0];
            if (len < 2 || (unit != addrMb && unit != 248 && unit != 249))
            {
                return null;
            }
            lock (sync)
            {
                if (++requests == busyAt)
                {
                    return Error(req, 6);
                }
                try
                {
                    switch (req[1])
                    {
                        case 3: return ReadRegs(req);
                        case 6:
                            regs[Convert.GetWord(req, 2)] = Convert.GetWord(req, 4);
                            return Slice(req, 0, 6);
                        case 16: return WriteRegs(req);
                        case 65: return Fun65(req);
                        default: return Error(req, 1);
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    return Error(req, 3);
                }
            }
        }

        private static byte[] ReadRegs(byte[] req)
        {
            int start = Convert.GetWord(req, 2);
            int count = Convert.GetWord(req, 4);
            if (count < 1 || count > 125)
            {
                return Error(req, 3);
            }
            if (start + count > regs.Length)
            {
                return Error(req, 2);
            }
            byte[] reply = new byte[3 + count * 2];
            reply[0] = req[0];
            reply[1] = req[1];
            reply[2] = (byte)(count * 2);
            for (int i = 0; i < count; i++)
            {
                reply[3 + i * 2] = (byte)(regs[start + i] >> 8);
                reply[4 + i * 2] = (byte)regs[start + i];
            }
            return reply;
        }

        private static byte[] WriteRegs(byte[] req)
        {
            int start = Convert.GetWord(req, 2);
            int count = Convert.GetWord(req, 4);
            if (count < 1 || count > 123 || req[6] != count * 2)
            {
                return Error(req, 3);
            }
            if (start + count > regs.Length)
            {
                return Error(req, 2);
            }
            for (int i = 0; i < count; i++)
            {
                regs[start + i] = Convert.GetWord(req, 7 + i * 2);
            }
            return Slice(req, 0, 6);
        }

        // Запрос: адрес, 65, адрес (младший байт), 0, число байт данных, данные.
        // Ответ: то же, данные - флаг (0x80 - длинный ответ) и содержимое.
        private static byte[] Fun65(byte[] req)
        {
            List<byte> data = new List<byte>();
            if (req[2] != AddrCont)
            {
                bool isLong = text.Length > TextChunk;
                data.Add((byte)(isLong ? 0x80 : 0));
                if (isLong)
                {
                    data.AddRange(Convert.GetByte(text.Length));
                }
                data.AddRange(Slice(text, 0, Math.Min(text.Length, TextChunk)));
            }
            else
            {
                // Продолжение: смещение (4 байта) и длина части; без данных - конец чтения
                data.Add(0);
                if (req[4] != 0)
                {
                    int offset = Math.Min(Convert.GetDWordInd(req, 5), text.Length);
                    data.AddRange(Slice(req, 5, 4));
                    data.AddRange(Slice(text, offset, Math.Min(req[9], text.Length - offset)));
                }
            }
            byte[] reply = new byte[5 + data.Count];
            Array.Copy(req, reply, 3);
            reply[4] = (byte)data.Count;
            data.CopyTo(reply, 5);
            return reply;
        }

        private static byte[] Error(byte[] req, byte code)
        {
            return new byte[] { req[0], (byte)(req[1] | 0x80), code };
        }

        private static byte[] Slice(byte[] buf, int offset, int count)
        {
            byte[] part = new byte[count];
            Array.Copy(buf, offset, part, 0, count);
            return part;
        }
    }
}
