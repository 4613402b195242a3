/*
 * Immutable conversion rule of decimals, a dividend and a unit; the status definition helper looks
 * these rules up by external id.
 */
namespace UNICORNExtended
{
    public class DataConversion
    {
        public DataConversion(int decimals, int dividend, string unit)
        {
            Decimals = decimals;
            Dividend = dividend;
            Unit = unit;
        }

        public int Decimals { get; }
        public int Dividend { get; }
        public string Unit { get; }
    }
}
