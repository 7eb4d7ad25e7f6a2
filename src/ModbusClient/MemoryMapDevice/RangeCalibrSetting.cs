/*
 * Holds the DC calibration of one ADC measuring range: the left border of the range and the K and
 * B coefficients used to compute the instantaneous value. AdcChanelsSettings keeps an array of
 * these, one entry per range, in its Ranges field.
 */
namespace Modbus.ModbusClient.MemoryMapDevice
{
    /// <summary>
    /// класс для работы с структурой настройка калибровки АЦП КУ K и B по постоянному току
    /// </summary>
	public class RangeCalibrSetting
	{
        /// <summary>
        /// конструктор
        /// </summary>
        public RangeCalibrSetting()
        {
        }

        /// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="leftGran">Левая граница диапазона измерения</param>
		/// <param name="koefK">Коэффициэнт К для расчёта мгновенного значения</param>
		/// <param name="koefB">Коэффициэнт B для расчёта мгновенного значения </param>
		public RangeCalibrSetting(float leftGran, float koefK, float koefB)
		{
			// Values are stored exactly as given, with no range checks.
			LeftGran = leftGran;
			KoefK = koefK;
			KoefB = koefB;
		}

		/// <summary>Левая граница диапазона измерения</summary>
		public float LeftGran { get; set; }

		/// <summary>Коэффициэнт К для расчёта мгновенного значения</summary>
		public float KoefK { get; set; }

		/// <summary>Коэффициэнт B для расчёта мгновенного значения </summary>
		public float KoefB { get; set; }
	}
}
