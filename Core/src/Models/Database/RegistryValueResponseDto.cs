/*
 * Carries one registry value from the database: its name, type, data and a second string form of
 * the data.
 */
namespace Core.Models.Database
{
    public class RegistryValueResponseDto
    {
        public string ValueName { get; set; }
        public string ValueType { get; set; }
        public string ValueData { get; set; }
        public string ValueDataUtf8 { get; set; }
    }
}
