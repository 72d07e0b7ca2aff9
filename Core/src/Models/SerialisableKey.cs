using System.Collections.Generic;

namespace Core.Models
{
    /// <summary>
    /// Serialisable wrapper around the `Registry.Abstractions.RegistryKey` class
    /// It improves the serialisation by removing unimportant detail and simplifying key structure for JSON
    /// </summary>
    public class SerialisableKey
    {
        /// <summary>
        /// Subkeys and values nest recursively, giving one JSON tree per top-level key.
        /// </summary>
        public string KeyName { get; set; }
        public List<SerialisableKey> SubKeys { get; set; }
        public List<SerialisableValue> Values { get; set; }
    }
}
