/*
 * Shapes a registry key returned by a database search: which part matched, the key's id and
 * parent, its nested subkeys, and variants that each pair a set of values with an occurrence count
 * and a submission.
 */
using System.Collections.Generic;

namespace Core.Models.Database
{
    public class RegistryKeyResponseDto
    {
        public enum Match
        {
            KeyName,
            ValueName,
            ValueData
        }

        public Match MatchType { get; set; }

        public int KeyId { get; set; }
        public string KeyName { get; set; }
        /// <summary>
        /// Joins the parent and the key with a backslash, so Parent and Child give Parent\Child; a
        /// null, empty or whitespace parent yields KeyName alone.
        /// </summary>
        public string FullKeyName => !string.IsNullOrWhiteSpace(ParentKeyName) ? $"{ParentKeyName}\\{KeyName}" : KeyName;
        public string KeyType { get; set; }
        public string ParentKeyName { get; set; }
        public int ParentKeyId { get; set; }
        public IEnumerable<RegistryKeyResponseDto> SubKeys { get; set; }
        public IEnumerable<KeyVariant> Variants { get; set; }
        
        public class KeyVariant
        {
            public int KeyVariantId { get; set; }
            public IEnumerable<RegistryValueResponseDto> Values { get; set; }
            public int Occurrences { get; set; }
            public SubmissionResponseDto Submission { get; set; }
        }
    }
}
