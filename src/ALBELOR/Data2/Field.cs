/*
 * Holds the precision and scale SqlDatabase gives decimal parameters.
 */
namespace ALBELOR.Data2 {
public class Field {
    public const int DefaultPrecision = 28;
    public const int DefaultScale = 8;
        
    public Field() {
    }
}
}
