/*
 * Drives one analyzer connection for the host. SetOptions parses a serialized options string and
 * fixes the device id and log name. Init builds a TcpConnector_BC760 from those options and
 * subscribes to its result and error events. StartRead and StopRead start and stop the connector
 * and set the flag that GetState reports. Each result the connector raises is packed to XML,
 * mapped to an ExternalDeviceResults through the current options and passed on through
 * DataReceivedEvent. Calls must come in the order SetOptions, Init, StartRead: Init fails without
 * options, and StartRead fails without a connector. Methods do not throw to callers; they return
 * false and keep the error for GetLastException.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using System;
using System.Collections.Generic;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Hemotological_BC760
{
    public class AnalyzerDriver_Hemotological_BC760 : AnalyzerDriver_Base
    {
        private TcpConnector_BC760 tcpConnector;
        private AnalyzerDriver_Hemotological_BC760_Options options;

        private int externalDeviceId;
        /// <summary>
        /// Holds the latest error. Every assignment gives it a non-null exception, so
        /// GetLastException never returns null, even before any failure.
        /// </summary>
        private Exception lastException = new Exception("Неизвестная ошибка");

        private bool isStarted;
        /// <summary>
        /// With the default id of 0, the log name before SetOptions is "_0".
        /// </summary>
        private string externalDeviceName = string.Empty;

        public event DataReceivedDelegate DataReceivedEvent;

        public event OrderContainerRequestDelegate OrderContainerRequestEvent;

        public event AllOrderContainersRequestDelegate AllOrderContainersRequestEvent;

        /// <summary>
        /// Logs the error with the function name, then replaces lastException with a new exception
        /// built from the message text alone, so the original type and stack trace are not kept.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, $"{_FunctionName}: {_ErrorMessage}",
                GetExternalDeviceLogName());
            lastException = new Exception(_ErrorMessage);
        }

        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            // Subscribers are notified before the receipt is logged; with no subscriber the result
            // is only logged.
            DataReceivedEvent?.Invoke(_SerializedResult, _ParsedResults);
            Logger.SaveMessage(LogMessageType.Information,
                $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        public string GetExternalDeviceLogName()
        {
            return $"{externalDeviceName}_{externalDeviceId}";
        }

        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Hemotological_BC760;
        }

        public Exception GetLastException()
        {
            return lastException;
        }

        public AnalyzerState GetState()
        {
            if (isStarted == false)
            {
                return AnalyzerState.Stopped;
            }

            return AnalyzerState.Started;
        }

        public bool Init()
        {
            try
            {
                if (options == null)
                {
                    throw new Exception("Настройки не заданы");
                }
                // The connector takes the log name as it is at this moment, so SetOptions must run
                // first for the name to carry the device name and id.
                tcpConnector = new TcpConnector_BC760(options, GetExternalDeviceLogName());
                tcpConnector.OnResultReceived += TcpConnector_OnResultReceived;
                tcpConnector.OnException += TcpConnector_OnException;
                return true;
            }
            catch (Exception e)
            {
                SetLastException(nameof(Init), e.Message);
                return false;
            }
        }

        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            return false;
        }

        public bool IsNeedStartImmediatelly()
        {
            if (options == null)
            {
                return false;
            }
            return options.NeedStartImmediatelly;
        }

        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo,
            out string _ErrorMessage)
        {
            _OrderContainerInfo = new OrderContainerInfo();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        public bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            _ObjectOut = null;
            SetLastException(nameof(RunFeature), "Функция не поддерживается");
            return false;
        }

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
            catch (Exception e)
            {
                // Unlike the other methods, this keeps the caught exception as it is and writes
                // nothing to the log.
                lastException = e;
                return false;
            }
        }

        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                // The id and name are stored before parsing, so they change even when the options
                // string is then rejected.
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);
                // Unpack builds a fresh object and leaves the instance it is called on unchanged;
                // it returns null on any parse failure.
                var newOptions = (AnalyzerDriver_Hemotological_BC760_Options)new AnalyzerDriver_Hemotological_BC760_Options().Unpack(_OptionsBase64);
                if (newOptions == null)
                {
                    SetLastException(nameof(SetOptions), "Настройки модуля не распознаны");
                    return false;
                }
                // A connector already built by Init receives these options only at the next
                // StartRead.
                options = newOptions;
                return true;
            }
            catch (Exception e)
            {
                SetLastException(nameof(SetOptions), e.Message);
                return false;
            }
        }

        public bool StartRead()
        {
            try
            {
                if (tcpConnector == null || options == null)
                {
                    throw new Exception("Настройки модуля не инициализированы");
                }
                // Options are pushed to the connector on every start, so changes made by
                // SetOptions after Init take effect here.
                tcpConnector.SetOptions(options);
                if (!tcpConnector.Start())
                {
                    // If the connector reports failure with a null LastException, throwing null
                    // raises a NullReferenceException, and that exception's message is recorded
                    // instead.
                    throw tcpConnector.LastException;
                }

                isStarted = true;
                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception e)
            {
                SetLastException(nameof(StartRead), e.Message);
                return false;
            }
        }

        public bool StopRead()
        {
            try
            {
                // The flag is cleared first, so GetState reports Stopped even if Stop throws.
                isStarted = false;
                if (tcpConnector != null)
                {
                    tcpConnector.Stop();
                }
                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception e)
            {
                SetLastException(nameof(StopRead), e.Message);
                return false;
            }
        }

        private void TcpConnector_OnException(Exception _Exception)
        {
            // Errors whose text contains this notice of a thread being aborted are dropped without
            // being logged or recorded.
            if (_Exception.Message.Contains("Поток находился в процессе прерывания"))
            {
                return;
            }
            SetLastException("TcpListener_OnException", _Exception.Message);
        }

        private void TcpConnector_OnResultReceived(AnalyzerDriver_Hemotological_BC760_Results _Results)
        {
            string serializedResult = _Results.Pack();
            // The options current at the moment of receipt decide which rates are included and
            // which codes fill Identifier and Text.
            ExternalDeviceResults parsedResults = _Results.GetExternalDeviceResults(options);
            DataReceived(serializedResult, parsedResults);
        }
    }
}
