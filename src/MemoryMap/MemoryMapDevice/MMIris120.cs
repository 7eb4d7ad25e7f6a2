/*
 * Register map of the ИРИС-120 model (IRIS_120).
 * Its setpoint block is 6 registers from 512;
 * its fast settings are taken in the order of Iris120Ust.FastSettings.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class MMIris120 : MMBaseDevice
    {
        public MMIris120()
            : base(DeviceId.IRIS_120, 512, 6)
        {
        }
    }
}
