namespace Common
{
    /// <summary>
    /// Prism Native Region names
    /// </summary>
    public static class RegionNames
    {
        /// <summary>
        /// Region names are matched as strings, so each value must equal the name declared for its
        /// region in the shell.
        /// </summary>
        public const string TopLeftRegion = "TopLeftRegion";
        public const string BottomLeftRegion = "BottomLeftRegion";
        public const string MainRegion = "MainRegion";
    }
}
