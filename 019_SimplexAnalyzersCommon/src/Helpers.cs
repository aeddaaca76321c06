namespace SimplexAnalyzersCommon
{
    /// <summary>
    /// Small helpers shared by the drivers
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Makes a device name usable as one folder name: characters a file name may not hold become '_'
        /// </summary>
        public static string GetPathNameFromExternalDeviceName(string _ExternalDeviceName)
        {
            if (string.IsNullOrEmpty(_ExternalDeviceName))
                return "_";
            return new string(_ExternalDeviceName.Select(c => c < ' ' || "\\/:*?\"<>|".IndexOf(c) >= 0 ? '_' : c).ToArray());
        }
    }
}
