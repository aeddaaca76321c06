/*
 * Wraps one configured device around the driver chosen by its ExternalDeviceType. DriverCreate
 * must succeed first; after that the option, start, stop, state and feature calls are passed on to
 * that driver. Calls that return bool go through Pass, so a failure or a missing driver leaves an
 * exception in LastException and an error text in LastEvent, while a successful start or stop
 * records its own event. The driver's events are raised again with ExternalDeviceId in front,
 * except the all-containers request, which carries the numeric device type. Results and container
 * requests are counted for GetStatistic.
 */
using ElbeZo;
using SimplexAnalyzerDriver_Biochemical_A25;
using SimplexAnalyzerDriver_Biochemical_EOS_BRAVO;
using SimplexAnalyzerDriver_Biochemical_Miura200;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzerDriver_Hemotological_BC3600;
using SimplexAnalyzerDriver_Hemotological_BC5380;
using SimplexAnalyzerDriver_Hemotological_BC760;
using SimplexAnalyzerDriver_Hemotological_MicroCC20Plus;
using SimplexAnalyzerDriver_Hemotological_Mythic18;
using SimplexAnalyzerDriver_Mitra;
using SimplexAnalyzerDriver_Urina_CL500;
using SimplexAnalyzerDriver_Urina_UriLit500;
using SimplexAnalyzerDriver_Urina_URiSCAN_PRO;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzersConnector
{
    /// <summary>
    /// One configured device: creates the driver for its type, passes the connector's calls on to it
    /// and re-raises the driver's events with the device id (or type id) in front.
    /// </summary>
    public class ExternalDevice
    {
        /// <summary>
        /// Stays null until DriverCreate succeeds; each pass-through checks it, so calls made
        /// before then fail or report Stopped instead of throwing.
        /// </summary>
        private AnalyzerDriver_Base? driver = null;
        /// <summary>
        /// Both counters are raised with Interlocked.Increment in the event handlers, so events
        /// raised at the same time do not lose counts; nothing here resets them.
        /// </summary>
        private int resultsCount = 0;
        private int orderContainerRequestsCount = 0;

        public int ExternalDeviceId { get; set; }
        public string ExternalDeviceName { get; set; }
        public ExternalDeviceType ExternalDeviceType { get; set; }
        public int ResultAssociationTypeId { get; set; }

        /// <summary>
        /// The driver's last error after a failed call
        /// </summary>
        public Exception? LastException { get; private set; }

        /// <summary>
        /// Time and text of the device's latest event
        /// </summary>
        public ExternalDeviceEventInfo? LastEvent { get; private set; }

        public delegate void DataReceivedDelegate(int _ExternalDeviceId, string _SerializedResult, ExternalDeviceResults? _ParsedResults);
        public delegate bool OrderContainerRequestDelegate(int _ExternalDeviceId, string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage);
        /// <summary>
        /// Unlike the other two delegates, the first argument here is the device type id, not the
        /// device id.
        /// </summary>
        public delegate bool AllOrderContainersRequestDelegate(int _ExternalDeviceTypeId, out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage);

        public event DataReceivedDelegate? DataReceivedEvent;
        public event OrderContainerRequestDelegate? OrderContainerRequestEvent;
        public event AllOrderContainersRequestDelegate? AllOrderContainersRequestEvent;

        /// <summary>
        /// Creates the driver for ExternalDeviceType, gives it the options and subscribes to its events
        /// </summary>
        public bool DriverCreate(string _OptionsBase64)
        {
            // An integer cast to the enum, as GetAvailableExternalDevices does with device_type,
            // can hold a value outside the listed members, for example 2; such a value reaches the
            // discard arm, yields null and makes DriverCreate fail.
            AnalyzerDriver_Base? newDriver = ExternalDeviceType switch
            {
                ExternalDeviceType.Biochemical_A25 => new AnalyzerDriver_Biochemical_A25(),
                ExternalDeviceType.Biochemical_BA400 => new AnalyzerDriver_Biochemical_BA400(),
                ExternalDeviceType.Biochemical_EOS_BRAVO => new AnalyzerDriver_Biochemical_EOS_BRAVO(),
                ExternalDeviceType.Biochemical_Miura200 => new AnalyzerDriver_Biochemical_Miura200(),
                ExternalDeviceType.Hemotological_BC3600 => new AnalyzerDriver_Hemotological_BC3600(),
                ExternalDeviceType.Hemotological_BC5380 => new AnalyzerDriver_Hemotological_BC5380(),
                ExternalDeviceType.Hemotological_BC760 => new AnalyzerDriver_Hemotological_BC760(),
                ExternalDeviceType.Hemotological_MicroCC20Plus => new AnalyzerDriver_Hemotological_MicroCC20Plus(),
                ExternalDeviceType.Hemotological_Mythic18 => new AnalyzerDriver_Hemotological_Mythic18(),
                ExternalDeviceType.Mitra => new AnalyzerDriver_Mitra(),
                ExternalDeviceType.Urina_CL500 => new AnalyzerDriver_Urina_CL500(),
                ExternalDeviceType.Urina_UriLit500 => new AnalyzerDriver_Urina_UriLit500(),
                ExternalDeviceType.Urina_URiSCAN_PRO => new AnalyzerDriver_Urina_URiSCAN_PRO(),
                _ => null
            };
            if (newDriver == null)
            {
                LastException = new Exception($"Неизвестный тип устройства '{ExternalDeviceType}'");
                SetLastEvent("Ошибка: " + LastException.Message);
                return false;
            }
            // The new driver is stored and subscribed only after it accepts the options, so a
            // failed call leaves any earlier driver in place.
            if (!newDriver.SetOptions(ExternalDeviceId, ExternalDeviceName, _OptionsBase64))
            {
                LastException = newDriver.GetLastException();
                SetLastEvent("Ошибка: настройки устройства не приняты драйвером");
                return false;
            }

            newDriver.DataReceivedEvent += Driver_DataReceivedEvent;
            newDriver.OrderContainerRequestEvent += Driver_OrderContainerRequestEvent;
            newDriver.AllOrderContainersRequestEvent += Driver_AllOrderContainersRequestEvent;
            driver = newDriver;
            return true;
        }

        /// <summary>
        /// The name is updated only when the driver accepts the new options; the device id stays as
        /// it was.
        /// </summary>
        public bool SetOptions(string _ExternalDeviceName, string _OptionsBase64)
        {
            if (!Pass(driver?.SetOptions(ExternalDeviceId, _ExternalDeviceName, _OptionsBase64), null))
                return false;
            ExternalDeviceName = _ExternalDeviceName;
            return true;
        }

        public bool Init()
        {
            return Pass(driver?.Init(), null);
        }

        public bool IsNeedStartImmediatelly()
        {
            // Without a driver this answers false without touching LastException, unlike the calls
            // that go through Pass; IsAllowFeature does the same.
            return driver != null && driver.IsNeedStartImmediatelly();
        }

        public bool StartRead()
        {
            // On success the event text marks the device as started; StopRead records its own text
            // for stopping in the same way.
            return Pass(driver?.StartRead(), "Запущено");
        }

        public bool StopRead()
        {
            return Pass(driver?.StopRead(), "Остановлено");
        }

        public AnalyzerState GetState()
        {
            return driver == null ? AnalyzerState.Stopped : driver.GetState();
        }

        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            return driver != null && driver.IsAllowFeature(_Feature);
        }

        public bool RunFeature(AnalyzerDriverFeature _Feature, object? _ObjectIn, out object? _ObjectOut)
        {
            // The out value has to be assigned here because, with no driver, the null-conditional
            // call is skipped and never sets it.
            _ObjectOut = null;
            return Pass(driver?.RunFeature(_Feature, _ObjectIn, out _ObjectOut), null);
        }

        /// <summary>
        /// How many results and container requests the device has had
        /// </summary>
        public ExternalDeviceStatistics GetStatistic()
        {
            return new ExternalDeviceStatistics { ResultsCount = resultsCount, OrderContainerRequestsCount = orderContainerRequestsCount };
        }

        // a failed call (or no driver) leaves the driver's error in LastException
        private bool Pass(bool? _Result, string? _EventText)
        {
            // Only true counts as success; null from a missing driver and false from the driver
            // both fall through to the error path below.
            if (_Result == true)
            {
                if (_EventText != null)
                    SetLastEvent(_EventText);
                return true;
            }
            // For a missing driver a new exception is made; otherwise the driver's own last
            // exception is taken, and its message becomes the error event.
            LastException = driver == null ? new Exception("Драйвер устройства не создан") : driver.GetLastException();
            SetLastEvent("Ошибка: " + LastException.Message);
            return false;
        }

        private void SetLastEvent(string _Text)
        {
            LastEvent = new ExternalDeviceEventInfo { Time = DateTime.Now, Text = _Text };
        }

        /// <summary>
        /// _ParsedResults may be null, hence the null-conditional read of Identifier; the result is
        /// counted even when no handler is attached, and in that case it goes nowhere.
        /// </summary>
        private void Driver_DataReceivedEvent(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            Interlocked.Increment(ref resultsCount);
            SetLastEvent($"Получены результаты '{_ParsedResults?.Identifier}'");
            DataReceivedEvent?.Invoke(ExternalDeviceId, _SerializedResult, _ParsedResults);
        }

        private bool Driver_OrderContainerRequestEvent(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            // Every request is counted, including those that no handler answers.
            Interlocked.Increment(ref orderContainerRequestsCount);
            SetLastEvent($"Запрошены сведения о контейнере '{_OrderContainerNumber}'");
            // Both out values get defaults first because the compiler requires them on the path
            // where no handler is attached; that path returns false with this message, while a
            // handler overwrites both.
            _OrderContainerInfo = new OrderContainerInfo();
            _ErrorMessage = "Служба не подписана на запрос сведений о контейнере";
            return OrderContainerRequestEvent != null && OrderContainerRequestEvent(ExternalDeviceId, _OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);
        }

        /// <summary>
        /// All-containers requests are not counted in the statistics, and the handler receives the
        /// numeric device type, for example 8 for Hemotological_BC3600.
        /// </summary>
        private bool Driver_AllOrderContainersRequestEvent(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            SetLastEvent("Запрошены сведения обо всех контейнерах");
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Служба не подписана на запрос сведений о контейнерах";
            return AllOrderContainersRequestEvent != null && AllOrderContainersRequestEvent((int)ExternalDeviceType, out _OrderContainersInfo, out _ErrorMessage);
        }
    }
}
