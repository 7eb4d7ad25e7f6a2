/*
 * Register map of the ИРИС-DIN model (IRIS_DIN).
 * Its setpoint block is 5 registers from 512;
 * its fast settings are taken in the order of IrisDinUst.FastSettings.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class MMIrisDin : MMBaseDevice
    {
        public MMIrisDin()
            : base(DeviceId.IRIS_DIN, 512, 5)
        {
        }
    }
}
