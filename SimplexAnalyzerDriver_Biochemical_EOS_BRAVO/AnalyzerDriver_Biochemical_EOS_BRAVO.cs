/*
 * Drives a TCP connection to an EOS BRAVO biochemical analyzer on behalf of a host service. It
 * keeps the device options, builds and runs a TcpListener_EOS_BRAVO, and passes on what the
 * listener reports. Calls go in the order SetOptions, Init, StartRead: Init fails without options,
 * and StartRead fails without a listener built by Init. Results from the listener are packed to
 * XML, mapped through the current options into ExternalDeviceResults and raised through
 * DataReceivedEvent, while container lookups are forwarded to OrderContainerRequestEvent. Failures
 * return false and keep the cause in lastException, which GetLastException reads back.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using SimplexAnalyzersCommon;
using SimplexAnalyzerDriver_Common;
using System;
using System.Collections.Generic;

namespace SimplexAnalyzerDriver_Biochemical_EOS_BRAVO
{
    public class AnalyzerDriver_Biochemical_EOS_BRAVO : AnalyzerDriver_Base
    {
        /// <summary>
        /// Replaced by each successful Init; its events are wired to the three private handlers at
        /// the end of this class.
        /// </summary>
        private TcpListener_EOS_BRAVO tcpListener;
        /// <summary>
        /// Set only by a successful SetOptions; GetOptions, Init, StartRead,
        /// IsNeedStartImmediatelly and result mapping all read it.
        /// </summary>
        private AnalyzerDriver_Biochemical_EOS_BRAVO_Options options;
        private int externalDeviceId;

        /// <summary>
        /// Starts as a placeholder exception, so GetLastException never returns null, even before
        /// the first failure.
        /// </summary>
        private System.Exception lastException = new System.Exception("Неизвестная ошибка");
        /// <summary>
        /// Set only by a successful StartRead and cleared by StopRead; GetState reads nothing else.
        /// </summary>
        private bool isStarted = false;
        private string externalDeviceName = string.Empty;

        public event DataReceivedDelegate DataReceivedEvent;
        public event OrderContainerRequestDelegate OrderContainerRequestEvent;
        public event AllOrderContainersRequestDelegate AllOrderContainersRequestEvent;

        /// <summary>
        /// Logs the failure under the device log name, prefixed with the calling method, then
        /// replaces lastException with a new exception that carries only the message, so the
        /// original exception type and stack trace are not kept.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, _FunctionName + ": " + _ErrorMessage, GetExternalDeviceLogName());
            lastException = new System.Exception(_ErrorMessage);
        }

        /// <summary>
        /// Subscribers run before the log entry is written, and the log line reads Identifier and
        /// Text, so _ParsedResults must not be null.
        /// </summary>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            if (DataReceivedEvent != null)
                DataReceivedEvent(_SerializedResult, _ParsedResults);
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        /// <summary>
        /// Example: a converted name "Bravo" with id 5 gives "Bravo_5"; before SetOptions the name
        /// is empty and the id is 0, giving "_0".
        /// </summary>
        public string GetExternalDeviceLogName()
        {
            return $"{externalDeviceName}_{externalDeviceId}";
        }

        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Biochemical_EOS_BRAVO;
        }

        public System.Exception GetLastException()
        {
            return lastException;
        }

        /// <summary>
        /// This reports only Stopped or Started. It is driven by isStarted alone and never
        /// reflects the real state of the listener.
        /// </summary>
        public AnalyzerState GetState()
        {
            if (!isStarted)
                return AnalyzerState.Stopped;
            else return AnalyzerState.Started;
        }

        /// <summary>
        /// Init needs options from SetOptions. Calling Init again stops a started listener and
        /// builds a new one.
        /// </summary>
        public bool Init()
        {
            try
            {
                if (options == null)
                    throw new System.Exception("Настройки не заданы");

                if (GetState() == AnalyzerState.Started)
                    StopRead();
                // The listener takes the log name as it stands at this moment, so SetOptions must
                // come first for the listener's log entries to carry the right name.
                tcpListener = new TcpListener_EOS_BRAVO(options, GetExternalDeviceLogName());
                tcpListener.OnResultReceived += TcpListener_OnResultReceived;
                tcpListener.OnException += TcpListener_OnException;
                tcpListener.OnOrderContainerRequest += TcpListener_OnOrderContainerRequest;
                return true;
            }
            catch (System.Exception ex)
            {
                SetLastException(nameof(Init), ex.Message);
                return false;
            }
        }

        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            return false;
        }

        /// <summary>
        /// False until SetOptions has succeeded; after that, whatever the options say.
        /// </summary>
        public bool IsNeedStartImmediatelly()
        {
            if (options == null)
                return false;
            return options.NeedStartImmediatelly;
        }

        /// <summary>
        /// Also reached from the listener's container request handler. With no subscriber it
        /// returns false with an empty OrderContainerInfo and a message; otherwise the subscriber's
        /// result and out values pass through unchanged, and the outcome is logged as information
        /// or as a warning.
        /// </summary>
        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            if (OrderContainerRequestEvent == null)
            {
                _OrderContainerInfo = new OrderContainerInfo();
                _ErrorMessage = "На событие получения сведения о контейнере по его номеру служба не подписана";
                return false;
            }

            Logger.SaveMessage(LogMessageType.Information, "Устройство запросило сведения о контейнере '" + _OrderContainerNumber + "'", GetExternalDeviceLogName());
            bool result = OrderContainerRequestEvent(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);
            if (result)
                Logger.SaveMessage(LogMessageType.Information, "Данные получены", GetExternalDeviceLogName());
            else Logger.SaveMessage(LogMessageType.Warning, "Данные не были получены", GetExternalDeviceLogName());

            return result;
        }

        /// <summary>
        /// Returns false with an empty list and a message on every call, and leaves lastException
        /// unchanged.
        /// </summary>
        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован"; return false;
        }

        /// <summary>
        /// Unlike IsAllowFeature, which only answers false, this also logs the refusal and records
        /// it in lastException.
        /// </summary>
        public bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            _ObjectOut = null;
            SetLastException("RunFeature", "Функция не поддержвается");
            return false;
        }

        /// <summary>
        /// On failure the caught exception itself becomes lastException, with no log entry, unlike
        /// the methods that go through SetLastException.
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

        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                // Id and name are stored before the options are parsed, so they, and with them the
                // log name, change even when the options are rejected.
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);
                var newOptions = new AnalyzerDriver_Biochemical_EOS_BRAVO_Options().Unpack(_OptionsBase64);

                // Unpack returns null on malformed input. That case returns false with the cause in
                // lastException.
                if (newOptions == null)
                {
                    SetLastException(nameof(SetOptions), "Настройки модуля не распознаны");
                    return false;
                }
                // New options reach the listener only when Init builds a new one or StartRead
                // pushes them with tcpListener.SetOptions.
                options = (AnalyzerDriver_Biochemical_EOS_BRAVO_Options)newOptions;
                return true;
            }
            catch (System.Exception ex)
            {
                SetLastException(nameof(SetOptions), ex.Message);
                return false;
            }
        }

        public bool StartRead()
        {
            try
            {
                if (tcpListener == null || options == null)
                    throw new System.Exception("Настройки модуля не инициализированы");

                // Pushes the current options, so a SetOptions made after Init takes effect on this
                // start.
                tcpListener.SetOptions(options);
                // A failed start rethrows the listener's own exception, so its message reaches
                // lastException through the catch below.
                if (!tcpListener.Start())
                    throw tcpListener.LastException;

                isStarted = true;
                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());
                return true;
            }
            catch (System.Exception ex)
            {
                SetLastException(nameof(StartRead), ex.Message);
                return false;
            }
        }

        public bool StopRead()
        {
            try
            {
                // The flag is cleared before Stop is called, so GetState reports Stopped even if
                // Stop throws.
                isStarted = false;
                // Before Init there is no listener; the call then still logs and returns true.
                if (tcpListener != null)
                    tcpListener.Stop();
                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());
                return true;
            }
            catch (System.Exception ex)
            {
                SetLastException(nameof(StopRead), ex.Message);
                return false;
            }
        }

        private void TcpListener_OnException(System.Exception _Exception)
        {
            // Exceptions whose message contains this text are dropped with no log entry and no
            // change to lastException; every other one is logged and recorded.
            if (_Exception.Message.Contains("Поток находился в процессе прерывания"))//Прерывание - это нормально
                return;
            SetLastException(nameof(TcpListener_OnException), _Exception.Message);
        }

        private void TcpListener_OnResultReceived(AnalyzerDriver_Biochemical_EOS_BRAVO_Results _Results)
        {
            // Both the packed XML and the mapped results are handed on, so subscribers get the raw
            // record alongside the fields chosen by options.DeviceRates. The mapping uses the
            // driver's current options.
            string serializedResults = _Results.Pack();
            var parsedResults = _Results.GetExternalDeviceResults(options);
            DataReceived(serializedResults, parsedResults);
        }
        private bool TcpListener_OnOrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            // Routes the listener's lookups through the public method, so they get the same
            // subscriber check and logging.
            return OrderContainerRequest(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);
        }
    }
}
