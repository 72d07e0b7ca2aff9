/*
 * Holds one detected hive problem: its type, the key and value it concerns when known, a
 * description, and suggestion text that can be set afterwards.
 */
using System;
using Registry.Abstractions;

namespace Core
{
    public class Corruption
    {
        public enum Type
        {
            KeyName,
            ValueName,
            DataType,
            ValueData,
            Generic,
            NoCorruption
        }

        /// <summary>
        /// Text-only findings are always Generic and carry no Key or Value.
        /// </summary>
        public Corruption(string description)
        {
            CorruptionType = Type.Generic;
            Description = description;
        }

        public Corruption(Type type, RegistryKey key)
        {
            CorruptionType = type;
            Key = key;
        }

        public Corruption(Type type, RegistryKey key, KeyValue value)
        {
            CorruptionType = type;
            Key = key;
            Value = value;
        }

        public Type CorruptionType { get; }

        public RegistryKey Key { get; }

        public KeyValue Value { get; }
        /// <summary>
        /// Computed on every read from Value's raw bytes and data type, so it needs an instance
        /// built with the three-argument constructor.
        /// </summary>
        public string ValueString => Utils.Utils.ConvertDataBytesToString(Value.ValueName, Value.ValueDataRaw, false, Value.VkRecord.DataType);

        public string Description { get; }
        public string Suggestion { get; set; }
        public string SuggestionRaw { get; set; }
    }
}
