/*
 * Implements the Mitra analyzer driver on top of the base driver contract; results reach it
 * through RunFeature rather than from a device connection in this class. SetOptions must run
 * first, because it stores the device id and name and unpacks the options that Init, GetOptions
 * and the RunFeature cases check for. The external-command case maps results through
 * AnalyzerDriver_Mitra_Results.GetExternalDeviceResults and passes them to DataReceived, which
 * raises DataReceivedEvent. Barcode lookups go to OrderContainerRequest, which passes them on to
 * OrderContainerRequestEvent subscribers. StartRead and StopRead only set the isStarted flag that
 * GetState reports, and failures are kept in lastException for GetLastException.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Mitra
{
    public class AnalyzerDriver_Mitra : AnalyzerDriver_Base
    {
        /// <summary>
        /// Starts with a generic error, so GetLastException never returns null, even before any
        /// failure has happened.
        /// </summary>
        private System.Exception lastException = new("Неизвестная ошибка");

        /// <summary>
        /// Stays null until SetOptions unpacks valid options; each method here that needs options
        /// checks for null first.
        /// </summary>
        private AnalyzerDriver_Mitra_Options options = null!;

        /// <summary>
        /// Id and name together form the log name, so before SetOptions the log name is just "_0".
        /// </summary>
        private string externalDeviceName = string.Empty;
        private int externalDeviceId;

        /// <summary>
        /// Set by StartRead and cleared by StopRead, and read only by GetState, so incoming results
        /// are forwarded whether or not the module is started.
        /// </summary>
        private bool isStarted;

        public event DataReceivedDelegate? DataReceivedEvent;

        public event OrderContainerRequestDelegate? OrderContainerRequestEvent;

        public event AllOrderContainersRequestDelegate? AllOrderContainersRequestEvent;

        /// <summary>
        /// Logs the error under the device log name with the calling method as a prefix, then keeps
        /// only the message in a new exception, so the original type and stack trace are dropped.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, _FunctionName + ": " + _ErrorMessage, GetExternalDeviceLogName());
            lastException = new System.Exception(_ErrorMessage);
        }

        /// <summary>
        /// Raises the event before logging. If a subscriber throws, the log line is skipped, and
        /// when called from RunFeature the exception becomes that call's failure.
        /// </summary>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            if (DataReceivedEvent != null)
                DataReceivedEvent(_SerializedResult, _ParsedResults);

            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        public string GetExternalDeviceLogName()
        {
            // For example, id 3 with the converted name Mitra gives Mitra_3.
            return $"{externalDeviceName}_{externalDeviceId}";
        }

        public System.Exception GetLastException()
        {
            return lastException;
        }

        /// <summary>
        /// When options are missing, returns false with an empty string; unlike SetLastException,
        /// this path stores the error without logging it.
        /// </summary>
        public bool GetOptions(out string _OptionsBase64)
        {
            _OptionsBase64 = string.Empty;

            try
            {
                if (options == null)
                    throw new System.Exception("Модуль не инициализирован");

                _OptionsBase64 = options.Pack();
                return true;
            }
            catch (System.Exception ex)
            {
                lastException = ex;
                return false;
            }
        }

        /// <summary>
        /// The device id and name are stored even if unpacking fails. In that case the previous
        /// options stay in place, and false is returned without setting lastException.
        /// </summary>
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            externalDeviceId = _ExternalDeviceId;
            externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);

            // Unpack returns null on any serialization failure, and that null is the only failure
            // signal here.
            var newOptions = (AnalyzerDriver_Mitra_Options?)new AnalyzerDriver_Mitra_Options().Unpack(_OptionsBase64);
            if (newOptions == null)
                return false;

            options = newOptions;
            return true;
        }

        /// <summary>
        /// Only checks that SetOptions has succeeded; it changes no state.
        /// </summary>
        public bool Init()
        {
            try
            {
                if (options == null)
                    throw new System.Exception("Модуль не инициализирован");
            }
            catch (System.Exception ex)
            {
                SetLastException(nameof(Init), ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only barcode lookup through the driver is reported as allowed, although RunFeature also
        /// handles the device name check and saving results from an external command.
        /// </summary>
        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            switch (_Feature)
            {
                case AnalyzerDriverFeature.GetOrderContainerInfoByBarcodeOverDevice:
                    return false;

                case AnalyzerDriverFeature.GetOrderContainerInfoByBarcodeOverDriver:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false until options are set, then the flag taken from the options.
        /// </summary>
        public bool IsNeedStartImmediatelly()
        {
            if (options == null)
                return false;
            return options.NeedStartImmediatelly;
        }

        /// <summary>
        /// Each case validates its input before writing _ObjectOut, so _ObjectOut is null whenever
        /// the method returns false. Any exception, including one from an event subscriber, is
        /// logged through SetLastException and turned into false.
        /// </summary>
        public bool RunFeature(AnalyzerDriverFeature _Feature, object? _ObjectIn, out object? _ObjectOut)
        {
            _ObjectOut = null;

            try
            {
                switch (_Feature)
                {
                    case AnalyzerDriverFeature.CheckEqualDeviceNameFromOptions:
                        if (_ObjectIn == null)
                            throw new System.Exception("Требуется передать название устройства");

                        if (_ObjectIn.GetType() != typeof(string))
                            throw new System.Exception("Для реализации фичи 'CheckEqualDeviceNameFromOptions' передаваемый объект должен быть типа 'string'");

                        if (options == null)
                            throw new System.Exception("Не заданы настройки модуля");

                        // The == operator on strings is a case-sensitive ordinal comparison. The
                        // boxed bool in _ObjectOut carries the match, while the return value of
                        // true only means the check ran.
                        if ((string) _ObjectIn == options.DeviceSysName)
                        { _ObjectOut = true; }
                        else
                        { _ObjectOut = false; }
                            
                        return true;

                    case AnalyzerDriverFeature.GetOrderContainerInfoByBarcodeOverDriver:
                        if (_ObjectIn == null)
                            throw new System.Exception("Требуется передать штрихкод");

                        if (_ObjectIn.GetType() != typeof(string))
                            throw new System.Exception("Для реализации фичи 'GetOrderContainerInfoByBarcodeOverDriver' передаваемый объект должен быть типа 'string'");

                        if (options == null)
                            throw new System.Exception("Не заданы настройки модуля");

                        // A failed lookup becomes an exception carrying the subscriber's message,
                        // or an empty message when none is given, so the caller gets false and
                        // reads the reason from GetLastException.
                        if (OrderContainerRequest((string) _ObjectIn, out OrderContainerInfo? orderContainerInfo, out string? error) != true)
                            throw new System.Exception(error ?? "");

                        _ObjectOut = orderContainerInfo;

                        return true;

                    case AnalyzerDriverFeature.SaveResultsByExternalCommand:
                        if (_ObjectIn == null)
                            throw new System.Exception("Требуется передать результаты");

                        // An exact type comparison, so subclasses of the results type are rejected
                        // along with other objects.
                        if (_ObjectIn.GetType() != typeof(AnalyzerDriver_Mitra_Results))
                            throw new System.Exception("Для реализации фичи 'SaveResultsByExternalCommand' передаваемый объект должен быть типа 'AnalyzerDriver_Mitra_Results'");

                        if (options == null)
                            throw new System.Exception("Не заданы настройки модуля");

                        var results = (AnalyzerDriver_Mitra_Results)_ObjectIn;

                        // The packed XML is the raw copy handed to subscribers. A mapping error,
                        // such as the wrong options type, aborts before DataReceived is called.
                        var serializedResult = results.Pack();
                        ExternalDeviceResults externalDeviceResults = results.GetExternalDeviceResults(options);

                        DataReceived(serializedResult, externalDeviceResults);

                        return true;

                    default:
                        throw new System.Exception("Операция не поддерживается");
                }
            }
            catch (System.Exception ex)
            {
                SetLastException(nameof(RunFeature), ex.Message);
                return false;
            }
        }

        public AnalyzerState GetState()
        {
            if (isStarted == false)
                return AnalyzerState.Stopped;

            return AnalyzerState.Started;
        }

        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Mitra;
        }

        public bool StartRead()
        {
            // Only sets the flag and logs; repeated calls just log again and still return true.
            isStarted = true;

            Logger.SaveMessage(LogMessageType.Information, $"Модуль запущен", GetExternalDeviceLogName());
            return true;
        }

        public bool StopRead()
        {
            isStarted = false;

            Logger.SaveMessage(LogMessageType.Information, $"Модуль остановлен", GetExternalDeviceLogName());
            return true;
        }

        /// <summary>
        /// With no subscriber, returns false with an empty info object and an error message, and
        /// logs nothing. Otherwise the event's result decides both the return value and the log
        /// level; with several subscribers, C# multicast rules make the last subscriber's return
        /// value and out values the ones used.
        /// </summary>
        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            if (OrderContainerRequestEvent == null)
            {
                _OrderContainerInfo = new OrderContainerInfo();
                _ErrorMessage = "На событие получения сведения о контейнере по его номеру служба не подписана";

                return false;
            }

            Logger.SaveMessage(LogMessageType.Information, $"Устройство запросило сведения о контейнере '{_OrderContainerNumber}'", GetExternalDeviceLogName());

            var result = OrderContainerRequestEvent(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);

            if (result == true)
            {
                Logger.SaveMessage(LogMessageType.Information, $"Данные получены", GetExternalDeviceLogName());
                return result;
            }

            Logger.SaveMessage(LogMessageType.Warning, $"Данные не были получены", GetExternalDeviceLogName());
            return result;
        }

        /// <summary>
        /// Always returns false with an empty list and a fixed message;
        /// AllOrderContainersRequestEvent is not raised here.
        /// </summary>
        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = $"Метод не реализован";

            return false;
        }
    }
}
