/*
 * Kinds of link an ITransport carries Modbus over.
 */
namespace IrisTransport
{
    public enum TransportType
    {
        Serial,
        Eth,
        Ble
    }
}
