using SimplexAnalyzersCommon;

namespace SimplexDatabaseConnector_Common
{
    /// <summary>
    /// Contract of the database the connector works with: the devices of a computer, the order
    /// containers they ask for and the results they send. Every method returns false on failure
    /// and keeps the exception for GetLastException.
    /// </summary>
    public interface DatabaseConnector_Base
    {
        /// <summary>
        /// The last error
        /// </summary>
        Exception GetLastException();

        /// <summary>
        /// Devices configured for the computer
        /// </summary>
        bool GetAvailableExternalDevices(string _ComputerName, out List<ExternalDeviceInfo> _ExternalDevices);

        /// <summary>
        /// Container by its number (barcode)
        /// </summary>
        bool GetOrderContainerInfoByNumber(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo);

        /// <summary>
        /// Every container ordered for a device type
        /// </summary>
        bool GetAllOrderContainers(int _ExternalDeviceTypeId, out List<OrderContainerInfo> _OrderContainersInfo);

        /// <summary>
        /// Stores a result of a device and its values
        /// </summary>
        bool SaveResults(int _ExternalDeviceId, string _SerializedResult, ExternalDeviceResults? _ParsedResults);

        /// <summary>
        /// Name and options (the driver's options XML) of a device
        /// </summary>
        bool GetOptionsByExternalDeviceId(int _ExternalDeviceId, out string _ExternalDeviceName, out string _OptionsBase64);
    }
}
