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
        private static readonly string[] hl7DateFormats = { "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy", "yyyyMMddHHmm", "yyyyMMddHHmmss.FFFF", "yyyyMMddHHmmsszzz" };

        /// <summary>
        /// Parses an HL7 timestamp in any of those forms; any other text throws FormatException
        /// </summary>
        public static DateTime ParseHl7Date(string _Value)
        {
            return DateTime.ParseExact(_Value, hl7DateFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None);
        }

        /// <summary>
        /// True while the bytes read hold the start of an MLLP frame (VT) and not yet its end (FS)
        /// </summary>
        public static bool Hl7FrameIsOpen(byte[] _Bytes)
        {
            return Array.IndexOf(_Bytes, (byte)0x0B) >= 0 && Array.IndexOf(_Bytes, (byte)0x1C) < 0;
        }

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
