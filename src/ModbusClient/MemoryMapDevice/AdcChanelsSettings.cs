/*
 * Groups the calibration values of one ADC channel: the input offset, the Ku1 filtering factor,
 * the Ku2_20 gain, the offset and factor of the T input, an array of DC calibrations with one per
 * measuring range, and twenty harmonic entries. CountRanges sets how many ranges there are, 20 by
 * default. Everything is public and settable, so callers fill the values themselves.
 */
namespace Modbus.ModbusClient.MemoryMapDevice
{
    /// <summary>
	/// Класс для работы с содержимым (настройками) коэффициентов ацп для работы с:
    /// настройка коэфф Ku1, OFFSET, Ku2-Ku20
	/// 20 настроек ... калибровка АЦП по постоянному току.
    /// ku1 и 20 ОСТАЛЬНЫХ 
    /// и "настройки калибровки АЦП гармоник" - коэффициэнт OFFSET и OFFSET_T каждый из 24 АЦП и Ku1 
	/// </summary>
	public class AdcChanelsSettings
	{
        public AdcChanelsSettings(int CountRanges = 20)
		{
			// This constructor fills every slot with a zeroed RangeCalibrSetting, so no slot is
			// null when it returns; OffsetAdcT and KuT keep their default of 0.
			Ranges = new RangeCalibrSetting[CountRanges];

			OffsetAdc = 0.0f;
			Ku1 = 0.0f;
			Ku2_20 = 0.0f;

			for (int i = 0; i < Ranges.Length; i++)
				Ranges[i] = new RangeCalibrSetting();
		}

		/// <summary>
		/// Конструктор
		/// </summary>
		/// <param name="offsetAdc">Коэффициэнт OFFSET входа ацп</param>
		/// <param name="ku1">Настройка коэфф Ku1 (0..1) - для данных, подлежащих фильтрации</param>
		/// <param name="ku2_20">Коэффициент Ku20 усиления 20 разных каналов (1..20)</param>
		public AdcChanelsSettings(float offsetAdc, float ku1, float ku2_20, int CountRanges = 20)
		{
			// This constructor only allocates the array, so its slots stay null until the caller
			// fills them.
			Ranges = new RangeCalibrSetting[CountRanges];

			OffsetAdc = offsetAdc;
			Ku1 = ku1;
			Ku2_20 = ku2_20;
		}

		/// <summary>
		/// Настройка калибровки АЦП КУ K и B по постоянному току
		/// </summary>
		public RangeCalibrSetting[] Ranges;

		/// <summary>Коэффициэнт OFFSET входа ацп</summary>
		public float OffsetAdc { get; set; }

		/// <summary>Настройка коэфф Ku1 (0..1) - для данных, подлежащих фильтрации</summary>
		public float Ku1 { get; set; }

		/// <summary>Коэффициэнт OFFSET_T входа ацп</summary>
		public float OffsetAdcT { get; set; }

		/// <summary>Настройка коэфф Ku1 T входа - для данных, подлежащих фильтрации</summary>
		public float KuT { get; set; }
		/// <summary>Коэффициент Ku20 усиления 20 разных каналов (1..20)</summary>
		public float Ku2_20 { get; set; }

        /// <summary>
        /// хранение 20 упорядоченных настроек структуры гарм. 16 для уголовой 4 амплитудные
        /// </summary>
        public Garmonica[] garmonicas = new Garmonica[20];
    }
}
