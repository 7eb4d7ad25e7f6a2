/*
 * Setpoint set of the ИРИС-120 model, in the register order of its setpoint block, and the order in
 * which DevData.FastSettings takes its slots from it.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public static class Iris120Ust
    {
        // Уставки в порядке регистров блока уставок
        public enum Ust
        {
            Ust1, Ust2, Ust3, Ust4, Ust5, Ust6
        }

        // Слот i быстрых уставок DevData берётся из уставки FastSettings[i]
        public static readonly Ust[] FastSettings = { Ust.Ust4, Ust.Ust3, Ust.Ust2, Ust.Ust1 };
    }
}
