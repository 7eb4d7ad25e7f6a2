/*
 * Carries the values read for one ADC channel: twenty harmonic entries, the estimated constant
 * level at the input, and the lower and upper limits of the ADC's real range. Every field is
 * public and settable.
 */
namespace Modbus.ModbusClient.MemoryMapDevice
{
    /// <summary>
    /// класс для получения настроек ацп
    /// </summary>
    public class AdcChanelsData
    {
        /// <summary>
        /// 20 упорядоченных настроек структуры гармоник: 16 для уголовой 4 амплитудные
        /// </summary>
        public Garmonica[] garmonicas = new Garmonica[20];
        /// <summary>
        /// Оцененное локальное постоянное значение на входе АЦП
        /// </summary>
        public float constVal { get; set; }
        /// <summary>
        /// AdcMinVal - не используется
        /// нижняя граница реального диапазона АЦП
        /// </summary>
        public float AdcMinVal { get; set; }
        /// <summary>
        /// AdcMaxVal - не используется
        /// верхняя граница реального диапазона АЦП
        /// </summary>
        public float AdcMaxVal { get; set; }

        /// <summary>
        /// Leaves garmonicas as a new array of twenty null slots and all numbers at 0.
        /// </summary>
        public AdcChanelsData()
        {
        }

        /// <summary>
        /// конструктор
        /// </summary>
        /// <param name="constVal">Оцененное локальное постоянное значение на входе АЦП</param>
        /// <param name="garmonicas">массив настроек структуры гармоник</param>
        /// <param name="adcMinVal">нижняя граница реального диапазона АЦП</param>
        /// <param name="adcMaxVal">верхняя граница реального диапазона АЦП</param>
        public AdcChanelsData(float constVal, Garmonica[] garmonicas, float adcMinVal, float adcMaxVal)
        {
            this.constVal = constVal;
            // The given array is stored by reference and replaces the default twenty-slot array,
            // so its length is whatever the caller passes and later changes made by the caller
            // show up here.
            this.garmonicas = garmonicas;
            AdcMinVal = adcMinVal;
            AdcMaxVal = adcMaxVal;
        }
    }
}
