/*
 * Register map of the ИРИС-О model (IRIS_NINJA).
 * Its setpoint block is 4 registers from 512;
 * they go to the fast-setting slots by position.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class MMIrisNinja : MMBaseDevice
    {
        public MMIrisNinja()
            : base(DeviceId.IRIS_NINJA, 512, 4)
        {
        }
    }
}
