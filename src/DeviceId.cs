/*
 * Model ids that an instrument keeps in holding register 256 (the first register of its info
 * block); each register map of MemoryMap.MemoryMapDevice answers to one of them.
 */
namespace Modbus
{
    public enum DeviceId
    {
        UNKNOWN = 0,
        IRIS = 0x1A,
        IRIS_NINJA = 0x1C,
        IRIS_120 = 0x1D,
        IRIS_O2 = 0x1E,
        IRIS_BASE = 0x1F,
        IRIS_DIN = 0x21,
        IRIS_SOPT = 0x23
    }
}
