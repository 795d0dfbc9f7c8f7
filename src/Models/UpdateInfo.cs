/*
 * Describes an update: required Version and Url, and ReleaseNotees defaulting to empty.
 */
namespace ZenbeTro.Models
{
    public class UpdateInfo
    {
        public required string Version { get; set; }
        public required string Url { get; set; }
        public string ReleaseNotees { get; set; } = string.Empty;
    }
}
