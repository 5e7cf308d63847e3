namespace GalreBex
{
    public static class VersionUtil
    {
        private static readonly Lazy<bool> _NeedsDataReset = new Lazy<bool>(() =>
        {
            var lastVersion = Parameters.GetParameter(Parameter.LastKnownVersion);
            return !string.IsNullOrEmpty(lastVersion) && IsOlder(lastVersion, AppSettings.DataResetThreshold);
        });

        /// <summary>
        /// True when the data stored by the last version run is older than the reset threshold; the same answer for the whole launch.
        /// </summary>
        public static bool NeedsDataReset => _NeedsDataReset.Value;

        public static bool IsOlder(string version, string than)
        {
            return Version.TryParse(version, out var v) && Version.TryParse(than, out var t) && v < t;
        }
    }
}
