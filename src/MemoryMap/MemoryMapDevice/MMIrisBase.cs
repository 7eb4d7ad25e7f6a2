/*
 * Register map of the ИРИС-96 model (IRIS_BASE).
 * Its setpoint block is 5 registers from 512;
 * its fast settings are taken in the order of IrisBaseUst.FastSettings.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class MMIrisBase : MMBaseDevice
    {
        public MMIrisBase()
            : base(DeviceId.IRIS_BASE, 512, 5)
        {
        }
    }
}
