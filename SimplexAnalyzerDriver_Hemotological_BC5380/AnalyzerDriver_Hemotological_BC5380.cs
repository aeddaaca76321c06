/*
 * Runs one hematology analyzer connection: SetOptions stores the device identity and unpacked
 * settings, Init builds a TcpListener_BC5380 and subscribes to its result, error and
 * container-lookup events, and StartRead/StopRead start and stop it. Calls must follow the order
 * SetOptions, Init, StartRead, because Init needs options and StartRead needs both options and the
 * listener. Each result from the listener is packed to XML and mapped through the current options,
 * then passed to DataReceivedEvent subscribers. Container lookups from the listener go out through
 * OrderContainerRequestEvent. Every failure is logged and kept in lastException for
 * GetLastException.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using System;
using SimplexAnalyzersCommon;
using System.Collections.Generic;
using SimplexAnalyzerDriver_Common;

namespace SimplexAnalyzerDriver_Hemotological_BC5380
{
    public class AnalyzerDriver_Hemotological_BC5380 : AnalyzerDriver_Base
    {
        /// <summary>
        /// Starts as a generic error so GetLastException never returns null. SetLastException
        /// replaces it, and GetOptions' catch block stores the caught exception itself.
        /// </summary>
        private Exception lastException = new Exception("Неизвестная ошибка");
        private TcpListener_BC5380 tcpListener;
        /// <summary>
        /// Null until SetOptions unpacks a valid string, and a rejected string leaves the previous
        /// value. Init, StartRead, GetOptions and IsNeedStartImmediatelly all check it for null.
        /// </summary>
        private AnalyzerDriver_Hemotological_BC5380_Options options;
        private int externalDeviceId;
        private string externalDeviceName = string.Empty;
        /// <summary>
        /// Set only after the listener's Start succeeds and cleared by StopRead. GetState reads
        /// nothing else, so it does not query the listener.
        /// </summary>
        private bool isStarted;

        public event DataReceivedDelegate? DataReceivedEvent;
        public event OrderContainerRequestDelegate? OrderContainerRequestEvent;
        public event AllOrderContainersRequestDelegate? AllOrderContainersRequestEvent;

        /// <summary>
        /// The log line carries the function name, but the stored exception carries only the
        /// message, so GetLastException loses the original type and stack trace.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            // Сохраняем сведения в лог
            Logger.SaveMessage(LogMessageType.Error, $"{_FunctionName}: {_ErrorMessage}", GetExternalDeviceLogName());
            // Пишем сведения об исключении
            lastException = new Exception(_ErrorMessage);
        }

        /// <summary>
        /// Subscribers are called before the log line, so if a subscriber throws, the log line is
        /// skipped and the exception goes back to the caller. With no subscriber, the result is
        /// still logged.
        /// </summary>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            if (DataReceivedEvent != null)
                DataReceivedEvent(_SerializedResult, _ParsedResults);
            // Сохраняем сведения в лог
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        /// <summary>
        /// Joins the stored name and id with an underscore: name "X" and id 7 give "X_7". It names
        /// the log for every message this driver writes.
        /// </summary>
        public string GetExternalDeviceLogName()
        {
            return $"{externalDeviceName}_{externalDeviceId}";
        }

        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Hemotological_BC5380;
        }

        public Exception GetLastException()
        {
            return lastException;
        }

        public AnalyzerState GetState()
        {
            if (!isStarted)
                return AnalyzerState.Stopped;
            else
                return AnalyzerState.Started;
        }

        /// <summary>
        /// Выполняем действия, необходимые для инициализации модуля
        /// </summary>
        public bool Init()
        {
            // Init does not start listening; StartRead does. On failure it returns false and
            // records the reason through SetLastException.
            try
            {
                if (options == null)
                    throw new Exception("Настройки не заданы");

                // Calling Init again stops a started listener and creates a new one.
                if (GetState() == AnalyzerState.Started)
                    StopRead();
                // The listener gets the options and log name at construction, and StartRead passes
                // the options to it again. Options set after Init therefore take effect at the
                // next start.
                tcpListener = new TcpListener_BC5380(options, GetExternalDeviceLogName());
                tcpListener.OnResultReceived += TcpListener_OnResultReceived;
                tcpListener.OnException += TcpListener_OnException;

                tcpListener.OnOrderContainerRequest += TcpListener_OnOrderContainerRequest;

                return true;
            }
            catch (Exception ex)
            {
                SetLastException("Init", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Routes the listener's lookup through the public method, so the subscriber check and
        /// logging apply to device requests too.
        /// </summary>
        private bool TcpListener_OnOrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            return OrderContainerRequest(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);
        }

        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            return false;
        }

        public bool IsNeedStartImmediatelly()
        {
            if (options == null)
                return false;
            return options.NeedStartImmediatelly;

        }

        /// <summary>
        /// With no subscriber it returns false with an empty info object and a message. Otherwise
        /// the result and both out values come from the handler.
        /// </summary>
        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            // Проверяем, подписана ли на событие служба-обработчик 
            if (OrderContainerRequestEvent == null)
            {
                _OrderContainerInfo = new OrderContainerInfo();
                _ErrorMessage = "На событие получения сведения о контейнере по его номеру служба не подписана";
                return false;
            }

            // Сохраняем сведения в лог
            Logger.SaveMessage(LogMessageType.Information, $"Устройство запросило сведения о контейнере '{_OrderContainerNumber}'", GetExternalDeviceLogName());

            bool _Res = OrderContainerRequestEvent(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);
            if (_Res)
                Logger.SaveMessage(LogMessageType.Information, $"Данные получены", GetExternalDeviceLogName());
            else
                Logger.SaveMessage(LogMessageType.Warning, $"Данные не были получены", GetExternalDeviceLogName());
            return _Res;
        }

        /// <summary>
        /// Never raises AllOrderContainersRequestEvent: it always returns an empty list and false.
        /// </summary>
        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        /// <summary>
        /// Unlike IsAllowFeature, which only answers false, this also records the refusal as the
        /// last error and logs it.
        /// </summary>
        public bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            _ObjectOut = null;
            SetLastException("RunFeature", "Функция не поддерживается");
            return false;
        }

        /// <summary>
        /// On failure, the exception is stored directly instead of going through SetLastException,
        /// so nothing is logged.
        /// </summary>
        public bool GetOptions(out string _OptionsBase64)
        {
            _OptionsBase64 = string.Empty;

            try
            {
                if (options == null)
                    throw new Exception("Модуль не инициализирован");
                _OptionsBase64 = options.Pack();
                return true;
            }
            catch (Exception ex)
            {
                lastException = ex;
                return false;
            }
        }

        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                // Id and name are stored before unpacking, so they change even when the options
                // string is rejected.
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);
                AnalyzerDriver_Hemotological_BC5380_Options? newOptions = (AnalyzerDriver_Hemotological_BC5380_Options?)new AnalyzerDriver_Hemotological_BC5380_Options().Unpack(_OptionsBase64);
                // Unpack returns null for any malformed XML. In that case the previous options
                // stay in force and lastException tells why.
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

        public bool StartRead()
        {
            try
            {
                if ((tcpListener == null) || (options == null))
                    throw new Exception("Настройки модуля не инициализированы");

                tcpListener.SetOptions(options);
                // The listener's own exception is thrown so that its message, not a generic one,
                // reaches lastException through the catch below.
                if (!tcpListener.Start())
                    throw tcpListener.LastException;
                isStarted = true;
                // Сохраняем сведения в лог
                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());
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
                // Cleared before Stop, so GetState reports Stopped even if Stop throws.
                isStarted = false;
                if (tcpListener != null)
                    tcpListener.Stop();

                // Сохраняем сведения в лог
                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());

                return true;
            }
            catch (Exception ex)
            {
                SetLastException("StopRead", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Errors whose message contains the Russian text for a thread being aborted are dropped,
        /// so they neither overwrite lastException nor get logged.
        /// </summary>
        private void TcpListener_OnException(Exception _Exception)
        {
            if (_Exception.Message.Contains("Поток находился в процессе прерывания"))
                return;

            // Пишем сведения об исключении
            SetLastException("TcpListener_OnException", _Exception.Message);
        }

        /// <summary>
        /// Called for each result the listener decodes. Exceptions from mapping or from
        /// DataReceived subscribers go back to the listener that raised the event.
        /// </summary>
        private void TcpListener_OnResultReceived(AnalyzerDriver_Hemotological_BC5380_Results _Results)
        {
            string _SerializedResult = _Results.Pack();
            ExternalDeviceResults _ParsedResult = _Results.GetExternalDeviceResults(options);
            DataReceived(_SerializedResult, _ParsedResult);
        }
    }
}
