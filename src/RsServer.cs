namespace RsnBimDownloadModels {
    /// <summary>
    /// One Revit Server host of one version, as named in that version's rsn.ini.
    /// </summary>
    public class RsServer {
        public string Name { get; set; }
        public int Version { get; set; }

        /// <summary>
        /// Name and version together, so one name under two versions gives two entries and two
        /// cache keys.
        /// </summary>
        public string DisplayName => string.Format("{0} ({1})", Name, Version);

        // The folder load button keys the cache with the selected item's ToString().
        public override string ToString() {
            return DisplayName;
        }
    }
}
