namespace SimplexAnalyzersCommon
{
    /// <summary>
    /// Small helpers shared by the drivers
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// The forms an HL7 timestamp (MSH.7) takes once the drivers' GetXmlElementValue has turned
        /// yyyyMMdd and yyyyMMddHHmmss into dd.MM.yyyy and dd.MM.yyyy HH:mm:ss; the others stay as sent
        /// </summary>
        public static readonly string[] Hl7DateFormats = { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy", "yyyyMMddHHmm", "yyyyMMddHHmmss.FFFF", "yyyyMMddHHmmsszzz" };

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
