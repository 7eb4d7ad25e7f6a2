/*
 * Register map of the ИРИС-О2 model (IRIS_O2).
 * Its setpoint block is 4 registers from 512;
 * they go to the fast-setting slots by position.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class MMIrisO2 : MMBaseDevice
    {
        public MMIrisO2()
            : base(DeviceId.IRIS_O2, 512, 4)
        {
        }
    }
}
