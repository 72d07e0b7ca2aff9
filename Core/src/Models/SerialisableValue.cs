namespace Core.Models
{
    /// <summary>
    /// Serialisable wrapper around the `Registry.Abstractions.KeyValue` class
    /// It improves the serialisation by removing unimportant detail
    /// </summary>
    public class SerialisableValue
    {
        /// <summary>
        /// ValueData holds the library's text form; ValueDataUtf8 holds the raw bytes converted as
        /// a string.
        /// </summary>
        public string ValueName { get; set; }
        public string ValueData { get; set; }
        public string ValueDataUtf8 { get; set; }
        public string ValueType { get; set; }
    }
}
