/*
 * Search request whose attributes require a query of at least three characters and, when given, a
 * limit from 1 to 250. Flags choose key-name, value-name or value-data matching and exact
 * matching.
 */
using System.ComponentModel.DataAnnotations;

namespace Core.Models.Database
{
    public class SearchDto
    {
        public enum SearchKeyType
        {
            Catalogs = 0,
            Components = 1,
            Deployments = 2,
            VersionedIndex = 3,
            All = 4
        }

        [Required]
        [MinLength(3)]
        public string query { get; set; }

        public bool searchKeyName { get; set; }
        public bool searchValueName { get; set; }
        public bool searchValueData { get; set; }
        [Range(1,250)]
        public int? limit { get; set; }
        public bool exactMatch { get; set; }
        public SearchKeyType keyType { get; set; }
    }
}
