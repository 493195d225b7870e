/*
 * Holds one release entry from the update feed, bound from JSON case-insensitively; absent string
 * keys stay empty rather than null.
 */
namespace Seldenix.Update
{
    public sealed class UpdateManifest
    {
        public string Product { get; set; } = "";
        public string Version { get; set; } = "";
        public string Released { get; set; } = "";
        public string Notes { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public bool Mandatory { get; set; }
    }
}
