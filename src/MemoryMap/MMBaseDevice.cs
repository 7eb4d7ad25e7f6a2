/*
 * Base of the register maps: the model id a map answers to, its own Modbus engine (bound to the
 * working link by ModbusClient.SetHandlePort) and its block of setpoints. GetId reads the model id
 * from holding register 256, the first register of the info block.
 */
using IrisTransport;

namespace Modbus.MemoryMap
{
    public abstract class MMBaseDevice
    {
        // Регистр кода прибора - первый регистр информационного блока
        private const ushort IdRegister = 256;

        // Базовые адреса, с которыми пробуется чтение кода: прибор, нумерующий регистры с 0, и с 1
        private static readonly ushort[] BaseAddrs = { 0, 1 };

        private readonly ushort fastSettingsAddr;
        private readonly int fastSettingsCount;

        public uint IdDevice { get; }

        public Modbus modbusTransport = new Modbus();

        protected MMBaseDevice(DeviceId idDevice, ushort fastSettingsAddr, int fastSettingsCount)
        {
            IdDevice = (uint)idDevice;
            this.fastSettingsAddr = fastSettingsAddr;
            this.fastSettingsCount = fastSettingsCount;
        }

        /// <summary>
        /// Код прибора: первый ненулевой код с давшим его базовым адресом; 0, если прибор отвечал
        /// только нулём; null, если никто не ответил
        /// </summary>
        public static ushort? GetId(ITransport transport, uint addrMb, out ushort mbBaseAddr)
        {
            ushort? id = null;
            mbBaseAddr = 0;
            foreach (ushort baseAddr in BaseAddrs)
            {
                Modbus mb = new Modbus { MmBaseAddr = baseAddr };
                byte[] buf = mb.SendRequestToPort(ref transport, addrMb, MB_Functions.MB_READ_HOLDING_REGISTERS, IdRegister, 1);
                // Ответ-исключение (3 байта) кодом не считается
                if (buf == null || buf.Length != 2)
                {
                    continue;
                }
                id = Utility.Convert.GetWord(buf, 0);
                if (id != 0)
                {
                    mbBaseAddr = baseAddr;
                    break;
                }
            }
            return id;
        }

        /// <summary>
        /// Весь блок уставок модели, по int на регистр; при неудачном чтении - нули той же длины
        /// </summary>
        public int[] GetFastSettings(ref ITransport transport, uint addrMb)
        {
            int[] ret = new int[fastSettingsCount];
            byte[] buf = modbusTransport.SendRequestToPort(ref transport, addrMb, MB_Functions.MB_READ_HOLDING_REGISTERS, fastSettingsAddr, fastSettingsCount);
            if (buf != null && buf.Length == fastSettingsCount * 2)
            {
                for (int i = 0; i < fastSettingsCount; i++)
                {
                    ret[i] = Utility.Convert.GetWord(buf, i * 2);
                }
            }
            return ret;
        }
    }
}
