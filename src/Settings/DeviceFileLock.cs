namespace ZenbeTro.Settings
{
    /// <summary>
    /// Every read, create and replace of a profile file below locks this object, so
    /// check-then-write sequences do not interleave inside the process.
    /// </summary>
    public static class DeviceFileLock
    {
        /// <summary>
        /// Process-wide gate for every device settings file.
        /// </summary>
        public static readonly object Gate = new();
    }
}
