/*
 * Test helper: the instrument stand-in (stubs/IrisDevice) with the given registers, served on one
 * end of a socat pty pair, on loopback TCP and for the BLE stand-in (BLE_STUB_PORT points at it).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// Один процесс, одна переменная BLE_STUB_PORT: тесты идут по очереди
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModbusTests
{
    public sealed class Instrument : IDisposable
    {
        public const long Mac = 0xA1B2C3D4E5F6;
        public const int SerialNum = 123456;

        private readonly string dir = Path.Combine(Path.GetTempPath(), "iris-" + Guid.NewGuid().ToString("N"));
        private readonly Process socat;
        private readonly Process device;

        public string SerialPort => Path.Combine(dir, "lib");
        public int TcpPort { get; } = FreePort();
        public int BlePort { get; } = FreePort();

        public Instrument(params string[] args)
        {
            Directory.CreateDirectory(dir);
            socat = Start("socat", $"pty,raw,echo=0,link={dir}/dev pty,raw,echo=0,link={SerialPort}");
            for (int i = 0; i < 250 && !(File.Exists(SerialPort) && File.Exists(dir + "/dev")); i++)
            {
                Thread.Sleep(20);
            }
            string dll = Path.Combine(AppContext.BaseDirectory, "IrisDevice.dll");
            device = Start("dotnet", $"{dll} {string.Join(" ", args)} --serial {dir}/dev --tcp {TcpPort} --ble {BlePort}");
            if (device.StandardOutput.ReadLine() != "ready")
            {
                throw new InvalidOperationException(device.StandardError.ReadToEnd());
            }
            Environment.SetEnvironmentVariable("BLE_STUB_PORT", BlePort.ToString());
        }

        // Прибор модели id по адресу 1: серийный номер 123456 (257-258), уставки 101..108 с регистра 512
        public static Instrument Model(int id, params string[] more)
        {
            string[] args = { "--addr", "1", "--reg", $"256={id},{SerialNum >> 16},{SerialNum & 0xFFFF}", "--reg", "512=101,102,103,104,105,106,107,108" };
            return new Instrument([.. args, .. more]);
        }

        // Имя порта для ModbusClient: "serial", "tcp" или "ble"
        public string Port(string link)
        {
            return link == "serial" ? SerialPort : link == "tcp" ? "127.0.0.1:" + TcpPort : "BLE";
        }

        // Держит ли этот процесс открытым терминал библиотеки (по /proc/self/fd)
        public bool SerialOpenHere()
        {
            string pts = new FileInfo(SerialPort).ResolveLinkTarget(true).FullName;
            return Directory.GetFiles("/proc/self/fd").Any(fd => new FileInfo(fd).LinkTarget == pts);
        }

        public void Dispose()
        {
            device.Kill();
            socat.Kill();
            device.WaitForExit();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }

        private static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true });
        }

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
