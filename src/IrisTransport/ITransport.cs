/*
 * A link to an instrument that the Modbus engine drives. Connect returns false, not an exception,
 * when the link can't be raised; Read returns how many bytes came; ToString names the link, since
 * every log line starts with it.
 */
namespace IrisTransport
{
    public interface ITransport
    {
        TransportType Type { get; }

        bool Connect();
        void Disconnect();
        bool IsConnected();

        // Сбросить принятые и ещё не прочитанные байты
        void DiscardInBuf();
        void Write(byte[] buf, int offset, int count);
        int Read(byte[] buf, int offset, int count);

        void setReadTimeout(int ms);
        void setTimeouts(int readMs, int writeMs);
    }
}
