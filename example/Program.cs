/*
 * The library's main use: identify an instrument, print what was read from it, bind the link and
 * read a few registers through the selected map.
 *   dotnet run --project example -- PORT [ADDR] [BAUD] [MAC]
 * PORT is a serial port, "host:port" (Modbus address 1) or "BLE" (then MAC, in hex).
 */
using System;
using IrisTransport;
using Modbus;
using Modbus.MemoryMap;
using Modbus.ModbusClientNS;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: PORT [ADDR] [BAUD] [MAC]   (PORT: serial port, host:port or BLE)");
                return 2;
            }
            string portName = args[0];
            int addrMb = args.Length > 1 ? int.Parse(args[1]) : 1;
            int baudrate = args.Length > 2 ? int.Parse(args[2]) : 115200;
            long mac = args.Length > 3 ? System.Convert.ToInt64(args[3], 16) : 0;

            ModbusClient client = new ModbusClient();
            DevData dev = null;
            bool found;
            if (portName == "BLE")
            {
                // The link stays open and SetHandlePort below takes it again
                found = client.CheckDevice(portName, addrMb, baudrate, 1, 0, mac);
            }
            else
            {
                if (portName.Contains(':'))
                {
                    string[] hostPort = portName.Split(':');
                    dev = client.CheckDeviceAndGetDataEth(hostPort[0], int.Parse(hostPort[1]));
                    addrMb = 1;
                }
                else
                {
                    dev = client.CheckDeviceAndGetData(portName, addrMb, baudrate);
                }
                found = dev != null;
            }
            if (!found)
            {
                Console.WriteLine("No instrument answered on " + portName);
                return 1;
            }

            Console.WriteLine("Model: " + client.DeviceID + (dev != null ? " (" + dev.Name + ")" : ""));
            if (dev != null)
            {
                Console.WriteLine("Serial number: " + dev.SerialNum);
                Console.WriteLine("Fast settings: " + string.Join(", ", dev.FastSettings));
            }

            client.SetHandlePort(portName, addrMb, baudrate, mac);
            Console.WriteLine("Link: " + client.current_ConnectionString);
            byte[] buf = client.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 256, 4);
            if (buf == null)
            {
                Console.WriteLine("No answer to the register read");
                return 1;
            }
            Console.WriteLine("Registers 256..259: " + BitConverter.ToString(buf));
            if (dev == null)
            {
                // CheckDevice reads only the model: the rest comes over the bound link
                MMBaseDevice map = client.GetMemMap();
                ITransport link = map.modbusTransport.SerialPortActive;
                Console.WriteLine("Serial number: " + Modbus.Utility.Convert.GetDWord(buf, 2));
                Console.WriteLine("Fast settings (setpoint block): " + string.Join(", ", map.GetFastSettings(ref link, (uint)addrMb)));
            }
            client.GetMemMap().modbusTransport.Disconnect();
            return 0;
        }
    }
}
