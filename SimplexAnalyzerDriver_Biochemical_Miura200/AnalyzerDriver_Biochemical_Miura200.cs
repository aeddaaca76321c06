/*
 * Adapts the Miura 200 TCP listener to the common analyzer driver interface. SetOptions parses and
 * stores the XML options, Init builds a listener from them and subscribes to its events, and
 * StartRead and StopRead start and stop it while keeping the started flag. Calls must go
 * SetOptions, then Init, then StartRead, because each earlier step fills a field that the next one
 * rejects when null. Results from the listener are packed to XML, converted with the current
 * options and raised to the host through DataReceivedEvent. Container lookups the listener asks
 * for are passed on to host events, and errors are logged and kept in lastException for
 * GetLastException.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Biochemical_Miura200
{
    public class AnalyzerDriver_Biochemical_Miura200 : AnalyzerDriver_Base
    {
        /// <summary>
        /// Returned by GetLastException until some failure replaces it, so callers get a generic
        /// error rather than null before anything has failed.
        /// </summary>
        private Exception lastException = new Exception("Неизвестная ошибка");

        private TcpListener_Miura200? tcpListener;
        private AnalyzerDriver_Biochemical_Miura200_Options? options;
        private string externalDeviceName = string.Empty;
        private int externalDeviceId;
        private bool isStarted = false;

        /// <summary>
        /// Logs with the function name as prefix, but stores a new exception carrying only the
        /// message, so the original exception type and stack trace are not kept.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, $"{_FunctionName}: {_ErrorMessage}", GetExternalDeviceLogName());
            lastException = new Exception(_ErrorMessage);
        }

        //--------------------------------------------------------------------------------------------------------------------------------
        public event DataReceivedDelegate? DataReceivedEvent;

        /// <summary>
        /// Subscribers run before the log line is written; if one throws, the exception reaches the
        /// caller and nothing is logged.
        /// </summary>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            DataReceivedEvent?.Invoke(_SerializedResult, _ParsedResults);
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        /// <summary>
        /// Passed as the log name on every Logger call of this driver, e.g. stored name "Lab" and
        /// id 7 give "Lab_7"; before SetOptions it is "_0".
        /// </summary>
        public string GetExternalDeviceLogName() => $"{externalDeviceName}_{externalDeviceId}";
        public ExternalDeviceType GetExternalDeviceType() => ExternalDeviceType.Biochemical_Miura200;
        public Exception GetLastException() => lastException;

        /// <summary>
        /// Unlike most failures in this class, a missing options object is stored in lastException
        /// here without being logged.
        /// </summary>
        public bool GetOptions(out string _OptionsBase64)
        {
            _OptionsBase64 = string.Empty;
            try
            {
                if (options == null)
                {
                    throw new Exception("Модуль не инициализирован");
                }

                _OptionsBase64 = options.Pack();
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Device id and name are stored even when the options fail to parse, but the previous
        /// options are then kept and false is returned with the cause in lastException.
        /// </summary>
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);

                // Unpack catches its own errors, so a null string or text that is not this XML
                // type comes back as null and takes the branch below, leaving the earlier options
                // in place.
                AnalyzerDriver_Biochemical_Miura200_Options? newOptions = (AnalyzerDriver_Biochemical_Miura200_Options?)new AnalyzerDriver_Biochemical_Miura200_Options().Unpack(_OptionsBase64);
                if (newOptions == null)
                {
                    SetLastException("SetOptions", "Настройки модуля не распознаны");
                    return false;
                }
                options = newOptions;
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("SetOptions", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Requires SetOptions first; each call builds a new listener and subscribes to it, and a
        /// started old listener is stopped first.
        /// </summary>
        public bool Init()
        {
            try
            {
                if (options == null)
                {
                    return false;
                }
                // A running listener is stopped while this field still refers to it, before the
                // field is overwritten by the new one.
                if (GetState() == AnalyzerState.Started)
                    StopRead();
                // The log name is computed now and passed as a string, so a later SetOptions that
                // changes the device name or id does not reach this listener until Init runs
                // again.
                tcpListener = new TcpListener_Miura200(options, GetExternalDeviceLogName());
                // Results, errors and both container lookups from the listener are all routed
                // through the handlers at the end of this class.
                tcpListener.OnResultReceived += TcpListener_OnResultReceived;
                tcpListener.OnException += TcpListener_OnException;
                tcpListener.OnOrderContainerRequest += TcpListener_OnOrderContainerRequest;
                tcpListener.OnAllOrderContainersRequest += TcpListener_OnAllOrderContainersRequest;
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("Init", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// No feature is supported: every value falls to the default and yields false.
        /// </summary>
        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            switch (_Feature)
            {
                default: return false;
            }
        }

        public bool IsNeedStartImmediatelly()
        {
            // Before SetOptions there are no options, so no immediate start is requested.
            if (options == null) return false;
            return options.NeedStartImmediatelly;
        }

        public bool RunFeature(AnalyzerDriverFeature _Feature, object? _ObjectIn, out object? _ObjectOut)
        {
            _ObjectOut = null;
            switch (_Feature)
            {
                default:
                    // Every feature fails here, and the failure is logged and kept in
                    // lastException.
                    SetLastException("RunFeature", $"Функция не поддерживается");
                    return false;
            }
        }

        /// <summary>
        /// Reflects only the flag set by StartRead and cleared by StopRead.
        /// </summary>
        public AnalyzerState GetState() => isStarted ? AnalyzerState.Started : AnalyzerState.Stopped;

        public bool StartRead()
        {
            try
            {
                if (tcpListener == null||options == null)
                {
                    throw new Exception("Модуль не инициализирован");
                }

                // Options are pushed again on each start, so options replaced by SetOptions after
                // Init take effect without a new Init.
                tcpListener.SetOptions(options);

                if (!tcpListener.Start())
                {
                    // Rethrowing the listener's error sends it through the catch below, so it is
                    // logged and stored like any other start failure, and isStarted stays false.
                    throw tcpListener.LastException;
                }
                isStarted = true;

                Logger.SaveMessage(LogMessageType.Information, $"Модуль запущен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("StartRead", ex.Message);
                return false;
            }
        }

        public bool StopRead()
        {
            try
            {
                // The flag is cleared before stopping, so GetState reports Stopped even if Stop
                // throws.
                isStarted = false;
                if (tcpListener != null)
                {
                    tcpListener.Stop();
                }
                // Logged even when no listener exists yet, so stopping before Init still returns
                // true.
                Logger.SaveMessage(LogMessageType.Information, $"Модуль остановлен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("StopRead", ex.Message);
                return false;
            }
        }

        //--------------------------------------------------------------------------------------------------------------------------------
        private bool TcpListener_OnOrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
            => OrderContainerRequest(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);

        /// <summary>
        /// This handler and the one above only forward to the public request methods, so the same
        /// logging and no-subscriber checks apply to listener requests.
        /// </summary>
        private bool TcpListener_OnAllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
            => AllOrderContainersRequest(out _OrderContainersInfo, out _ErrorMessage);

        public event OrderContainerRequestDelegate? OrderContainerRequestEvent;
        public event AllOrderContainersRequestDelegate? AllOrderContainersRequestEvent;

        /// <summary>
        /// With no host subscribed, returns false with an empty info object and a message instead
        /// of throwing. If several handlers are attached, only the last one's return value and out
        /// values are seen, as with any delegate that returns a value.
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
            bool result = OrderContainerRequestEvent.Invoke(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);
            if (result)
            {
                Logger.SaveMessage(LogMessageType.Information, $"Данные получены", GetExternalDeviceLogName());
            }
            else
            {
                Logger.SaveMessage(LogMessageType.Warning, $"Данные не были получены", GetExternalDeviceLogName());
            }
            return result;
        }

        /// <summary>
        /// Same pattern as OrderContainerRequest but for the full container list; without a
        /// subscriber an empty list comes back with false.
        /// </summary>
        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            if (AllOrderContainersRequestEvent == null)
            {
                _OrderContainersInfo = new List<OrderContainerInfo>();
                _ErrorMessage = "На событие получения сведений о всех контейнерах служба не подписана";
                return false;
            }
            Logger.SaveMessage(LogMessageType.Information, $"Устройство запросило сведения о всех контейнерах", GetExternalDeviceLogName());
            bool result = AllOrderContainersRequestEvent.Invoke(out _OrderContainersInfo, out _ErrorMessage);
            if (result)
            {
                Logger.SaveMessage(LogMessageType.Information, $"Данные получены", GetExternalDeviceLogName());
            }
            else
            {
                Logger.SaveMessage(LogMessageType.Warning, $"Данные не были получены", GetExternalDeviceLogName());
            }
            return result;
        }


        /// <summary>
        /// Exceptions whose message contains the quoted text are dropped without logging and leave
        /// lastException unchanged; all others are logged and stored.
        /// </summary>
        private void TcpListener_OnException(Exception _Exception)
        {
            if (_Exception.Message.Contains("Поток находился в процессе прерывания"))
            { return; }
            SetLastException("TcpListener_OnException", _Exception.Message);
        }

        private void TcpListener_OnResultReceived(AnalyzerDriver_Biochemical_Miura200_Results _Results)
        {
            string serializedResult = _Results.Pack();
            // options is non-null here: the listener exists only after Init, which needs options,
            // and SetOptions never sets options back to null. GetExternalDeviceResults can still
            // throw, and this handler does not catch it.
            ExternalDeviceResults externalDeviceResults = _Results.GetExternalDeviceResults(options!);
            DataReceived(serializedResult, externalDeviceResults);
        }

    }
}
