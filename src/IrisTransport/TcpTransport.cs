/*
 * Modbus TCP link over a TcpClient to host:port. Read waits until count bytes have come or the
 * read timeout has passed, and returns how many came; a reset link closes, as the engine expects
 * Read not to throw.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;

namespace IrisTransport
{
    public class TcpTransport : ITransport
    {
        /// <summary>
        /// Longest wait for the TCP handshake before Open gives up with a TimeoutException.
        /// </summary>
        private const int ConnectTimeoutMs = 3000;
        private readonly string host;
        private readonly int port;
        private TcpClient client;
        /// <summary>
        /// Protected so BleTransport can use it as the wait for the first bytes of a reply; this
        /// class's Read spends it as one total budget for all the bytes asked for.
        /// </summary>
        protected int readTimeoutMs = 500;
        private int writeTimeoutMs = 500;

        public TcpTransport(string host, int port)
        {
            this.host = host;
            this.port = port;
        }

        public virtual TransportType Type => TransportType.Eth;

        public virtual bool Connect()
        {
            try
            {
                Open();
                return true;
            }
            catch (Exception)
            {
                // Any failure of Open becomes false, and the half-made client is dropped so
                // IsConnected reports false afterwards.
                Disconnect();
                return false;
            }
        }

        // Поднять соединение; при неудаче исключение
        protected void Open()
        {
            // Closing any previous client first makes a second Connect replace the link instead of
            // leaving the old socket open.
            Disconnect();
            // NoDelay sends each short Modbus frame at once instead of holding it back to merge
            // with later data.
            client = new TcpClient { NoDelay = true, SendTimeout = writeTimeoutMs };
            // Wait returns false when the connect hasn't finished within ConnectTimeoutMs; a
            // refused connect comes out of Wait as an exception instead.
            if (!client.ConnectAsync(host, port).Wait(ConnectTimeoutMs))
            {
                throw new TimeoutException(ToString() + ": connect timeout");
            }
        }

        public void Disconnect()
        {
            client?.Close();
            client = null;
        }

        public bool IsConnected()
        {
            return client?.Connected ?? false;
        }

        public void DiscardInBuf()
        {
            // Draining what has already arrived keeps a late reply to an earlier request from
            // being taken as the answer to the next one.
            while (client != null && client.Available > 0)
            {
                client.Client.Receive(new byte[client.Available]);
            }
        }

        public void Write(byte[] buf, int offset, int count)
        {
            client.Client.Send(buf, offset, count, SocketFlags.None);
        }

        public virtual int Read(byte[] buf, int offset, int count)
        {
            Stopwatch sw = Stopwatch.StartNew();
            int got = 0;
            int n;
            // The budget shrinks with elapsed time: with 500 ms and 300 ms spent on the first
            // part, the next ReadFor waits at most 200 ms; the loop stops once count bytes came,
            // the budget is gone or the link closed.
            while (got < count && (n = ReadFor(buf, offset + got, count - got, readTimeoutMs - (int)sw.ElapsedMilliseconds)) > 0)
            {
                got += n;
            }
            return got;
        }

        // Одно чтение из сокета: ждёт данные не дольше timeoutMs; 0 - таймаут, соединение закрыто или сброшено
        protected int ReadFor(byte[] buf, int offset, int count, int timeoutMs)
        {
            // Poll takes microseconds, hence the factor 1000.
            if (client == null || timeoutMs <= 0 || !client.Client.Poll(timeoutMs * 1000, SelectMode.SelectRead))
            {
                return 0;
            }
            int n;
            try
            {
                n = client.Client.Receive(buf, offset, count, SocketFlags.None);
            }
            catch (SocketException)
            {
                n = 0;
            }
            // A readable socket that yields 0 bytes was closed by the peer; a SocketException is
            // handled the same way, and both drop the client.
            if (n == 0)
            {
                Disconnect();
            }
            return n;
        }

        public void setReadTimeout(int ms)
        {
            readTimeoutMs = ms;
        }

        /// <summary>
        /// The write timeout reaches the socket only at the next Open, where it becomes
        /// SendTimeout.
        /// </summary>
        public void setTimeouts(int readMs, int writeMs)
        {
            readTimeoutMs = readMs;
            writeTimeoutMs = writeMs;
        }

        public override string ToString()
        {
            return host + ":" + port;
        }
    }
}
