/*
 * Plain holder for one run data value with its id, name, unit and display precision; Value is an
 * object, so value types are boxed.
 */
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    class RunData : IRunData
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public string Unit { get; set; }
        public int Precision { get; set; }

        public RunData(int id, string name, object value, string unit, int precision)
        {
            Id = id;
            Name = name;
            Value = value;
            Unit = unit;
            Precision = precision;
        }
    }
}
