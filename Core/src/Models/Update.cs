/*
 * Describes an available update: its download location, its major, minor and patch numbers, and an
 * expected SHA-256 string.
 */
namespace Core.Models
{
    public class Update
    {
        public string DownloadUrl { get; set; }
        public int VersionMajor { get; set; }
        public int VersionMinor { get; set; }
        public int VersionPatch { get; set; }
        public string Sha256 { get; set; }
    }
}
