/*
 * Defines zero constants for each numeric type and DateTime.MinValue as "null" markers, plus fixed
 * upper and lower date bounds.
 */
namespace ALBELOR.Data2;

public class Common
{
    public const int IntNull = 0;
    public const byte ByteNull = 0;
    public const short ShortNull = 0;
    public const float FloatNull = 0;
    public const double DoubleNull = 0;
    public const decimal MoneyNull = 0;
    public const decimal DecimalNull = 0;
    public static readonly DateTime DateTimeNull = DateTime.MinValue;
    /// <summary>
    /// DateTimeMax falls short of DateTime.MaxValue.
    /// </summary>
    public static readonly DateTime DateTimeMax = new DateTime(9999, 1, 1);
    public static readonly DateTime DateTimeMin = new DateTime(1900, 1, 1);
}
