/*
 * Modbus function codes; GenerateRequest casts the value to the function byte of a frame.
 */
namespace Modbus
{
    public enum MB_Functions
    {
        MB_READ_COILS = 1,
        MB_READ_DISCRETE_INPUTS = 2,
        MB_READ_HOLDING_REGISTERS = 3,
        MB_READ_INPUT_REGISTERS = 4,
        MB_WRITE_SINGLE_COIL = 5,
        MB_WRITE_SINGLE_REGISTER = 6,
        MB_WRITE_MULTIPLE_REGISTERS = 16,
        // Пользовательская функция: текстовые данные прибора, длинный ответ читается частями
        MB_USER_FUNCTION_65 = 65
    }
}
