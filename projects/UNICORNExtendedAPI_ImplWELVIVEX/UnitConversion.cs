using System;
using System.Linq;

using GE.Healthcare.UNICORN.Common.Exceptions;

namespace UNICORNExtended
{
    /// <summary>
    /// Class used for converting between different unit types.
    /// </summary>
    internal class UnitConversion
    {
        #region Fields

        /// <summary>
        /// Table containing unit conversion values, must all be defined with a
        /// conversion factor to a base unit
        /// </summary>
        static readonly Unit[] UnitTable = new Unit[] {
            new Unit( "L", "L", 1.0 ),
            new Unit( "DL", "L", 1.0e-1 ),
            new Unit( "CL", "L", 1.0e-2 ),
            new Unit( "ML", "L", 1.0e-3 ),
            new Unit( "UL", "L", 1.0e-6 ),
            new Unit( "µL", "L", 1.0e-6 ),
            new Unit( "NL", "L", 1.0e-9 ),
            new Unit( "AU", "AU", 1.0 ),
            new Unit( "mAU", "AU", 1.0e-3 ),
            new Unit( "Pa", "Pa", 1.0 ),
            new Unit( "kPa", "Pa", 1.0e3 ),
            new Unit( "MPa", "Pa", 1.0e6 ),
            new Unit( "mbar", "Pa", 100 ),
            new Unit( "bar", "Pa", 100000 ),
            new Unit( "psi", "Pa", 6894.7572800 )
        };

        /// <summary>
        /// Factors are fractions of an hour, e.g. "min" is 1/60 of an hour.
        /// </summary>
        static readonly Unit[] TimeUnitTable = new Unit[] {
            new Unit("hour", "hour", 1.0),
            new Unit("h", "hour", 1.0),
            new Unit("min", "hour", 1.0/60),
            new Unit("sec", "hour", 1.0/3600)
        };

        #endregion

        #region Public

        /// <summary>
        /// Get the proper conversion factor to go from fromUnit to toUnit.
        /// Throws an exception if the units either are not specified or if
        /// they are not compatible ( if they are unknown or not
        /// mathematically convertible )
        /// </summary>
        /// <param name="fromUnit">FromUnit.</param>
        /// <param name="toUnit">ToUnit.</param>
        /// <returns></returns>
        public static double GetConversionFactor( string fromUnit , string toUnit )
        {
            if( string.IsNullOrEmpty( fromUnit ) )
            {
                throw new InvalidArgumentException( "UnitConverstion.GetConversionFactor" , "FromUnit" , fromUnit , "The from unit must not be null or empty string." );
            }
            if( string.IsNullOrEmpty( toUnit ) )
            {
                throw new InvalidArgumentException( "UnitConverstion.GetConversionFactor" , "ToUnit" , toUnit , "The to unit must not be null or empty string." );
            }

            // Both tables are searched as one. Time units use base "hour" and so never convert to
            // or from the other tables' units.
            Unit[] unitConversion = UnitTable.Concat(TimeUnitTable).ToArray();

            double fromUnitFactor = double.MinValue;
            double toUnitFactor = double.MinValue;

            // Can’t make any assumptions about order of units in the table,
            // so search and find both in tablenumber of elements:
            int fromUnitTableIndex = int.MinValue;
            int toUnitTableIndex = int.MinValue;
            for( int index = 0 ; index < unitConversion.Length ; index++ )
            {
                // The loop never breaks, so if several entries match, the last one wins. Matching
                // ignores case and surrounding whitespace, so " ml " finds "ML".
                if( fromUnit.Trim().Equals( unitConversion[ index ].FromUnit , StringComparison.OrdinalIgnoreCase ) )
                fromUnitTableIndex = index;

                if( toUnit.Trim().Equals( unitConversion[ index ].FromUnit , StringComparison.OrdinalIgnoreCase ) )
                toUnitTableIndex = index;
            }

            // Indices still at int.MinValue mean not found. Known units with different base units
            // also leave both factors at the sentinel.
            if( fromUnitTableIndex >= 0 &&
                toUnitTableIndex >= 0 &&
                unitConversion[ fromUnitTableIndex ].BaseUnit == unitConversion[ toUnitTableIndex ].BaseUnit )
            {
                // Factors in the tables are all positive, so double.MinValue can only mean "not
                // set".
                fromUnitFactor = unitConversion[ fromUnitTableIndex ].ConversionFactor;
                toUnitFactor = unitConversion[ toUnitTableIndex ].ConversionFactor;
            }
                            
            // if we didn’t find either, throw an exception
            if( fromUnitFactor.Equals( double.MinValue ) )
                throw new InvalidArgumentException( "UnitConversions.GetConversionFactor" , "fromUnit" , fromUnit , "The unit is not compatible and is thereby not convertible" );
            // An unknown or incompatible toUnit is only reported when fromUnit resolved. If
            // neither resolves, the error names fromUnit.
            if( toUnitFactor.Equals( double.MinValue ) )
                throw new InvalidArgumentException( "UnitConversions.GetConversionFactor" , "toUnit" , toUnit , "The unit is not compatible and is thereby not convertible" );

            // now calculate the conversion factor
            return fromUnitFactor / toUnitFactor;
        }

        /// <summary>
        /// Get the proper conversion factor to go from float unitValue from fromUnit to toUnit.
        /// Throws an exception if the units either are not specified or if
        /// they are not compatible ( if they are unknown or not
        /// mathematically convertible )
        /// </summary>
        /// <param name="valueToConvert">UnitValue in original unit we want to convert.</param>
        /// <param name="fromUnit">FromUnit.</param>
        /// <param name="toUnit">ToUnit.</param>
        /// <returns></returns>
        public static float ConvertUnit( float valueToConvert, string fromUnit, string toUnit )
        {
            // Factor = from / to relative to the base unit. For "bar" to "kPa" that is 100000 /
            // 1000 = 100, and for "min" to "sec" it is (1/60) / (1/3600) = 60. The double factor
            // is narrowed to float before multiplying.
            float convertionFactor = (float)GetConversionFactor( fromUnit, toUnit );
            return valueToConvert * convertionFactor;
        }

        #endregion
    }
}
