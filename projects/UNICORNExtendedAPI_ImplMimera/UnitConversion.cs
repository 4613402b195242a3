using System;
using System.Linq;
using Mimera.UNICORN.Common.Exceptions;

namespace UNICORNExtended
{
    /// <summary>
    /// Class for unit conversion
    /// </summary>
    public class Unit
    {
        /// <summary>
        /// Base unit as it translates to
        /// </summary>
        public readonly string BaseUnit;
        /// <summary>
        /// How to convert it to the base unit
        /// </summary>
        public readonly double ConversionFactor;
        /// <summary>
        /// From unit
        /// </summary>
        public readonly string FromUnit;

        /// <summary>
        /// Constructor of the class
        /// </summary>
        /// <param name="from">current unit type</param>
        /// <param name="baseUnit">Base unit type</param>
        /// <param name="factor">Converstion factor to base unit type (to convert from one to another; mulitply by)</param>
        public Unit(string from, string baseUnit, double factor)
        {
            FromUnit = from;
            BaseUnit = baseUnit;
            ConversionFactor = factor;
        }
    }

    /// <summary>
    /// UNICORN Unit Conversion class
    /// This class contains static method for converting a unit to another.
    /// </summary>
    class UnitConversion
    {
        #region Fields

        // The unit conversion table.
        private static readonly Unit[] UnitTable = new Unit[]
        {
            new Unit("L", "L", 1.0),
            new Unit("DL", "L", 0.1),
            new Unit("CL", "L", 0.01),
            new Unit("ML", "L", 0.001),
            new Unit("UL", "L", 0.000001),
            new Unit("µL", "L", 0.000001),
            new Unit("NL", "L", 0.000000001),

            new Unit("AU", "AU", 1.0),
            new Unit("mAU", "AU", 0.001),
            
            new Unit("Pa", "Pa", 1.0),
            new Unit("kPa", "Pa", 1000.0),
            new Unit("MPa", "Pa", 1000000.0),
            new Unit("mbar", "Pa", 100.0),
            new Unit("bar", "Pa", 100000.0),
            new Unit("psi", "Pa", 6894.75728)
        };
        
        // Unit conversion table for time units
        private static readonly Unit[] TimeUnitTable = new Unit[]
        {
            new Unit("hour", "hour", 1.0),
            new Unit("h", "hour", 1.0),
            new Unit("min", "hour", (1.0 / 60.0)),
            new Unit("sec", "hour", (1.0 / 3600.0))
        };
        
        #endregion

        #region Methods

        /// <summary>
        /// Gets the conversion factor to convert from one unit to an other, if they are compatible.
        /// UnitString is not case-sensitive.
        /// </summary>
        /// <param name="fromUnit">The unit to convert from</param>
        /// <param name="toUnit">The unit to convert to</param>
        /// <returns>double of value parsed</returns>
        public static double GetConversionFactor(string fromUnit, string toUnit)
        {
            // Check input
            if (string.IsNullOrEmpty(fromUnit))
            {
                throw new InvalidArgumentException("UnitConverstion.GetConversionFactor", "FromUnit", fromUnit,
                                                   "The from unit must not be null or empty string.");
            }

            // A whitespace-only unit passes these checks and then fails the lookup as not
            // convertible.
            if (string.IsNullOrEmpty(toUnit))
            {
                throw new InvalidArgumentException("UnitConverstion.GetConversionFactor", "ToUnit", toUnit,
                                                   "The to unit must not be null or empty string.");
            }

            // Combine the 2 unit arrays into one single array
            Unit[] allUnits = UnitTable.Concat(TimeUnitTable).ToArray();

            // Indata. Throw out invalid indata units
            double fromFactor = double.MinValue;
            // double.MinValue marks a unit that was not found or not compatible, so no table
            // factor may equal it.
            double toFactor   = double.MinValue;
            // The negative sentinel is what lets the compatibility check tell that a unit was not
            // found.
            int fromIndx = int.MinValue;
            int toUnitIndx = int.MinValue;

            // Go over our unit array
            for (int i = 0; i < allUnits.Length; i++)
            {
                // See if from unit src exists in any unit type
                if (fromUnit.Trim().Equals(allUnits[i].FromUnit, StringComparison.OrdinalIgnoreCase))
                {
                    // The loop never breaks, so if two entries matched the same name ignoring
                    // case, the last one would win.
                    fromIndx = i;
                }

                // See if to unit src exists in any unit type
                if (toUnit.Trim().Equals(allUnits[i].FromUnit, StringComparison.OrdinalIgnoreCase))
                {
                    // Only the input is trimmed, so table names must not have surrounding
                    // whitespace.
                    toUnitIndx = i;
                }
            }

            // Now make sure the  2 units types are compatible - only if both are not set to int.MinValue
            if (fromIndx >= 0 && toUnitIndx >= 0 && allUnits[fromIndx].BaseUnit == allUnits[toUnitIndx].BaseUnit)
            {
                // Base units are compared case-sensitively, unlike the unit names. Units with
                // different bases, such as ML and bar, leave both factors at the sentinel, so the
                // fromUnit exception below is thrown even when fromUnit is known.
                fromFactor = allUnits[fromIndx].ConversionFactor;
                toFactor = allUnits[toUnitIndx].ConversionFactor;
            }

            // Check input
            if (fromFactor.Equals(double.MinValue))
            {
                throw new InvalidArgumentException("UnitConversions.GetConversionFactor", "fromUnit", fromUnit,
                                                   "The unit is not compatible and is thereby not convertible");
            }
            if (toFactor.Equals(double.MinValue))
            {
                throw new InvalidArgumentException("UnitConversions.GetConversionFactor", "toUnit", toUnit,
                                                   "The unit is not compatible and is thereby not convertible");
            }

            // The factor converts a value in fromUnit into toUnit. For example, ML to UL gives
            // 0.001 / 0.000001 = 1000, and min to sec gives (1/60) / (1/3600) = 60. A zero factor
            // in a table would give infinity or NaN here instead of an exception.
            return fromFactor / toFactor;
        }

        /// <summary>
        /// Converts the a value to another unit , if the unitStrings are compatible.
        /// UnitString is not case-sensitive.
        /// </summary>
        /// <param name="valueToConvert">The value to convert</param>
        /// <param name="fromUnit">The unit to convert from</param>
        /// <param name="toUnit">The unit to convert to</param>
        /// <returns>float of value parsed</returns>
        public static float ConvertUnit(float valueToConvert, string fromUnit, string toUnit)
        {
            // The factor is narrowed to float, so it keeps only about seven significant digits.
            float factor = (float)GetConversionFactor(fromUnit, toUnit);

            // A product beyond the float range becomes infinity instead of throwing.
            return valueToConvert * factor;
        }
        #endregion
    }
}
