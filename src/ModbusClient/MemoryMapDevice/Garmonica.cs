/*
 * Holds one harmonic entry: the value read from the ADC input and the angle to be tuned, both as
 * plain settable properties. AdcChanelsSettings and AdcChanelsData each keep twenty of these in
 * their garmonicas arrays.
 */
namespace Modbus.ModbusClient.MemoryMapDevice
{
    /// <summary>
    /// класс для работы со структурой гармоник
    /// </summary>
    public class Garmonica
    {
        /// <summary>
        /// Прочитанные данные со входа ацп
        /// </summary>
        public float curVal { get; set; }
        /// <summary>
        /// угол гармоники подлежащий настройке
        /// </summary>
        public float ugol { get; set; }

        /// <summary>
        /// Leaves both values at 0.
        /// </summary>
        public Garmonica() { }
        
        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="curVal">Прочитанные данные со входа ацп</param>
        /// <param name="ugol">угол гармоники подлежащий настройке</param>
        public Garmonica(float curVal, float ugol)
        {
            this.curVal = curVal;
            this.ugol = ugol;
        }
    }
}
