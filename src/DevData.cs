/*
 * What ModbusClient.IsDefinitionDevice reads from an identified instrument: its model, name and
 * serial number, the fast settings in the model's slot order, and the port settings it answered on.
 */
namespace Modbus
{
    public class DevData
    {
        public DevData(DeviceId deviceId)
        {
            Id = (uint)deviceId;
        }

        public uint Id { get; set; }
        public string Name { get; set; }
        public uint SerialNum { get; set; }

        /// <summary>
        /// Быстрые уставки: по одному элементу на слот, порядок слотов задаёт карта модели
        /// </summary>
        public int[] FastSettings = new int[4];

        public string PortName { get; set; }
        public int AddrMb { get; set; }
        public int Baudrate { get; set; }
        public int Parity { get; set; }
        public int StopBit { get; set; }
    }
}
