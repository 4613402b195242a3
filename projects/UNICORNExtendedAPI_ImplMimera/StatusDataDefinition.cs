/*
 * Immutable description of one status item: id, name, unit, display precision, and whether it is
 * digital rather than analog.
 */
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    internal class StatusDataDefinition : IStatusDataDefinition
    {
        public StatusDataDefinition(int id, string name, string unit, int precision, bool isDigital)
        {
            Id = id;
            Name = name;
            Unit = unit;
            Precision = precision;
            IsDigital = isDigital;
        }

        public int Id { get; }
        public string Name { get; }
        public string Unit { get; }
        public int Precision { get; }
        public bool IsDigital { get; }
    }
}
