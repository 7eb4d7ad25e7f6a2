/*
 * Modbus RTU link over a serial port. The engine reads serialPort.BaudRate and BytesToRead itself.
 */
using System;
using System.IO.Ports;

namespace IrisTransport
{
    /// <summary>
    /// Wraps a SerialPort the caller builds and configures, so its name, baud rate and framing
    /// settings come from that object; this class only opens, closes, reads and writes it.
    /// </summary>
    public class SerialTransport : ITransport
    {
        public SerialPort serialPort;

        public SerialTransport(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }

        public TransportType Type => TransportType.Serial;

        public bool Connect()
        {
            try
            {
                // Opening an already open port throws, so only a closed port is opened; any
                // failure to open, such as a missing or busy port, comes back as false.
                if (!serialPort.IsOpen)
                {
                    serialPort.Open();
                }
                return serialPort.IsOpen;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Disconnect()
        {
            serialPort.Close();
        }

        public bool IsConnected()
        {
            return serialPort.IsOpen;
        }

        public void DiscardInBuf()
        {
            serialPort.DiscardInBuffer();
        }

        public void Write(byte[] buf, int offset, int count)
        {
            serialPort.Write(buf, offset, count);
        }

        public int Read(byte[] buf, int offset, int count)
        {
            try
            {
                // A read that times out with no byte gives 0, the same "nothing came" value
                // TcpTransport returns, so the engine sees both links alike.
                return serialPort.Read(buf, offset, count);
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        public void setReadTimeout(int ms)
        {
            serialPort.ReadTimeout = ms;
        }

        public void setTimeouts(int readMs, int writeMs)
        {
            serialPort.ReadTimeout = readMs;
            serialPort.WriteTimeout = writeMs;
        }

        public override string ToString()
        {
            // Log lines name a serial link by its bare port name.
            return serialPort.PortName;
        }
    }
}
