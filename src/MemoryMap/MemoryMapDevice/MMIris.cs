/*
 * Register map of the ИРИС-МИ model (IRIS).
 * Its setpoint block is 6 registers from 512;
 * its fast settings are taken in the order of IvaUst.FastSettings.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class MMIris : MMBaseDevice
    {
        public MMIris()
            : base(DeviceId.IRIS, 512, 6)
        {
        }
    }
}
