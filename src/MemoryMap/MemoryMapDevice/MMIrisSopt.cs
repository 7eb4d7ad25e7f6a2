/*
 * Register map of the ИРИС-СОПТ model (IRIS_SOPT).
 * Its setpoint block is 8 registers from 512;
 * its fast settings are taken in the order of IrisSoptUst.FastSettings.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class MMIrisSopt : MMBaseDevice
    {
        public MMIrisSopt()
            : base(DeviceId.IRIS_SOPT, 512, 8)
        {
        }
    }
}
