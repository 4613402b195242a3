/*
 * Immutable unit conversion entry pairing a source unit with a base unit and a conversion factor,
 * all set once by the constructor.
 */
namespace UNICORNExtended
{
    public class Unit
    {
        public readonly string BaseUnit;
        public readonly double ConversionFactor;
        public readonly string FromUnit;

        public Unit(string from, string baseUnit, double factor)
        {
            this.FromUnit = from;
            this.BaseUnit = baseUnit;
            this.ConversionFactor = factor;
        }
    }
}
