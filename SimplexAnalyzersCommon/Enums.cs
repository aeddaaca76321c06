namespace SimplexAnalyzersCommon
{
    /// <summary>
    /// Kind of a log line
    /// </summary>
    public enum LogMessageType { Information, Warning, Error }

    /// <summary>
    /// Driver state: reading or not
    /// </summary>
    public enum AnalyzerState { Stopped = 0, Started = 1 }

    /// <summary>
    /// One member per driver; the database stores the values as device type ids
    /// </summary>
    public enum ExternalDeviceType
    {
        Biochemical_A25 = 1,
        Biochemical_BA400 = 5,
        Biochemical_EOS_BRAVO = 6,
        Biochemical_Miura200 = 7,
        Hemotological_BC3600 = 8,
        Hemotological_BC5380 = 9,
        Hemotological_BC760 = 10,
        Hemotological_MicroCC20Plus = 11,
        Hemotological_Mythic18 = 12,
        Mitra = 13,
        Urina_CL500 = 14,
        Urina_UriLit500 = 15,
        Urina_URiSCAN_PRO = 16,
    }

    /// <summary>
    /// Features a driver may offer through IsAllowFeature / RunFeature
    /// </summary>
    public enum AnalyzerDriverFeature
    {
        AllowManualReceiveOrdersFromLIS,
        CheckEqualDeviceNameFromOptions,
        GetOrderContainerInfoByBarcodeOverDevice,
        GetOrderContainerInfoByBarcodeOverDriver,
        SaveResultsByExternalCommand,
    }

    /// <summary>
    /// Database server the connector works with
    /// </summary>
    public enum DatabaseType { SqlServer, PostgreSQL }

    /// <summary>
    /// Sex of a reference group; the names are stored in driver options
    /// </summary>
    public enum PersonSex { Any, Male, Female }

    /// <summary>
    /// Age units of a reference group; the names are stored in driver options
    /// </summary>
    public enum AgeUnits { Year, Day, Hour }
}
