namespace UNICORNExtendedAPI
{
    /// <summary>
    /// Value is typed object, so readers must cast it themselves; Unit and Precision travel
    /// alongside as separate fields.
    /// </summary>
    public interface IRunData
    {
        /// <summary>
        /// gets or sets run parameter Id
        /// </summary>
        int Id { get; set; }

        /// <summary>
        /// gets or sets run parameter name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// gets or sets run parameter value
        /// </summary>
        object Value { get; set; }

        /// <summary>
        /// gets or sets run parameter unit
        /// </summary>
        string Unit { get; set; }

        /// <summary>
        /// gets or set run parameter's precision value
        /// </summary>
        int Precision { get; set; }
    }
}
