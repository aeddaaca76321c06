using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

using System.Collections.Generic;
using System;

namespace ElbeZo
{
    /// <summary>
    /// Driver for the BA400 analyzer. Call order is SetOptions, then Init, then StartRead. Init
    /// returns false until SetOptions has stored options, and StartRead fails until Init has
    /// created the listener.
    /// </summary>
    public class AnalyzerDriver_Biochemical_BA400 : AnalyzerDriver_Base
    {
        // Содержит последнюю ошибку
        private Exception lastException = new Exception("Неизвестная ошибка");

        // Модуль обращения по TcpIp к устройству
        private TcpListener_BA400 tcpListener;

        // Используемые опции
        private AnalyzerDriver_Biochemical_BA400_Options options;

        // Идентификатор устройства во внешней системе
        private int externalDeviceId;

        // Имя внешнего устройства / Имя папки где будут храниться файлы обмена и ведется журналирование    
        private string externalDeviceName = string.Empty;

        // Признак того что модуль запущен
        private bool isStarted = false;

        // конструктор
        public AnalyzerDriver_Biochemical_BA400() : base()
        {
        }

        // Событие - ответ со связкой результатов исследований (параметр 1 - текст результата bas64, параметр 2 - результат в структурированном виде)
        public event DataReceivedDelegate DataReceivedEvent;

        // Запрос информации о контейнере по штрихкоду
        public event OrderContainerRequestDelegate OrderContainerRequestEvent;

        // Запрос информации обо всех пробирках
        public event AllOrderContainersRequestDelegate AllOrderContainersRequestEvent;

        //--------------------------------------------------
        // Событийные методы - Начало
        //--------------------------------------------------

        // Сохранить в журнале и запомнить в классе информацию о последней ошибке
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            // Every error is written to the device log before it is remembered, so
            // GetLastException and the journal report the same message.
            Logger.SaveMessage(LogMessageType.Error, _FunctionName + ": " + _ErrorMessage, GetExternalDeviceLogName());

            // Only the message is kept. The original exception type and stack trace are lost here.
            lastException = new Exception(_ErrorMessage);
        }

        // Событийный метод - триггер на событие получения результата исследований
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            // Дернуть внешние подписки
            if (DataReceivedEvent != null)
                DataReceivedEvent(_SerializedResult, _ParsedResults);

            // Журналирование
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        // Получить имя внешнего устройства
        public string GetExternalDeviceLogName()
        {
            // The log name joins the cleaned folder name and the id. For example, "BA400" with id
            // 5 gives "BA400_5". Before SetOptions it is just "_0".
            return $"{externalDeviceName}_{externalDeviceId}";
        }

        // Получить тип внешнего устройства
        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Biochemical_BA400;
        }

        // Проверить состояние
        public AnalyzerState GetState()
        {
            // This reflects only the StartRead and StopRead flags. It does not check whether a TCP
            // client is actually connected.
            if (isStarted)
                return AnalyzerState.Started;
            else
                return AnalyzerState.Stopped;
        }

        // Инициализировать
        public bool Init()
        {
            // Each call builds a new listener and subscribes again. A started listener from an
            // earlier Init is stopped first.
            try
            {
                // Проверить наличие настроек
                if (options == null)
                    return false;

                // Создать клиент
                if (GetState() == AnalyzerState.Started)
                    StopRead();
                tcpListener = new TcpListener_BA400(options, GetExternalDeviceLogName());

                // Подписки
                tcpListener.OnResultReceived += TcpListener_OnResultReceived;
                // A listener error is routed to SetLastException unless it is the known
                // thread-interrupt message.
                tcpListener.OnException += TcpListener_OnException;
                // The analyzer's barcode lookups are forwarded to OrderContainerRequestEvent
                // through OrderContainerRequest.
                tcpListener.OnOrderContainerRequest += TcpListener_OnOrderContainerRequest;

                return true;
            }
            catch (Exception ex)
            {
                SetLastException("Init", ex.Message);
                return false;
            }
        }

        // Проверить что фича поддерживается
        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            // No extended features are offered, so callers should not invoke RunFeature.
            return false;
        }

        // Запрос информации о контейнере по штрихкоду
        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            // If nobody subscribes, the device gets a failure with an explanatory message instead
            // of a null delegate call.
            if (OrderContainerRequestEvent == null)
            {
                _OrderContainerInfo = new OrderContainerInfo();
                _ErrorMessage = "На событие получения сведения о контейнере по его номеру служба не подписана";
                return false;
            }

            // Журналирование: начало запроса 
            Logger.SaveMessage(LogMessageType.Information, "Устройство запросило сведения о контейнере '" + _OrderContainerNumber + "'", GetExternalDeviceLogName());

            // Делегировать задачу
            bool ret = OrderContainerRequestEvent(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);

            // Журналирование: завершение запроса 
            if (ret)
                Logger.SaveMessage(LogMessageType.Information, "Данные получены", GetExternalDeviceLogName());
            else
                Logger.SaveMessage(LogMessageType.Warning, "Данные не были получены", GetExternalDeviceLogName());


            // Вернуть результат
            return ret;
        }

        // Запрос информации обо всех пробирках
        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            // The out values are always set, so callers get an empty list and a reason rather than
            // null.
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        // Запрос расширенных фич
        public bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            _ObjectOut = null;

            // The call is recorded as an error so GetLastException explains the false result.
            SetLastException("RunFeature", "Функция не поддерживается");

            return false;
        }

        // Получить настройки в сериализованном виде
        public bool GetOptions(out string _OptionsBase64)
        {
            _OptionsBase64 = string.Empty;

            try
            {
                if (options == null)
                    throw new Exception("Модуль не инициализирован");

                // Pack returns XML text, despite the out parameter name.
                _OptionsBase64 = options.Pack();
                return true;
            }
            catch (Exception e1)
            {
                // This path stores the exception directly and does not log it, unlike
                // SetLastException.
                lastException = e1;
                return false;
            }
        }

        // Задать параметры
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                externalDeviceId = _ExternalDeviceId;
                // The id and name are assigned before parsing. They stay changed even when the
                // options turn out to be invalid and false is returned.
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);

                // Unpack swallows parse errors and returns null, and a null fails the pattern
                // check below. So malformed XML gives false with a cause in lastException.
                var unpackedOptions = new AnalyzerDriver_Biochemical_BA400_Options().Unpack(_OptionsBase64);

                if (unpackedOptions is not AnalyzerDriver_Biochemical_BA400_Options ConvertedOption)
                {
                    SetLastException("SetOptions", "Настройки модуля не распознаны");
                    return false;
                }

                // The new options reach a running listener only on the next StartRead, which
                // passes them to tcpListener.SetOptions.
                options = ConvertedOption;

                return true;
            }
            catch (Exception e1)
            {
                SetLastException("SetOptions", e1.Message);
                return false;
            }

        }

        // Запустить прослушку
        public bool StartRead()
        {
            try
            {
                // Проверить наличие настроек
                if (tcpListener == null || options == null)
                    throw new Exception("Модуль не инициализирован");

                // Задать настройки
                tcpListener.SetOptions(options);

                // Стартовать
                if (!tcpListener.Start())
                    throw tcpListener.LastException;

                // The flag is set only after the listener started, so a failed start leaves
                // GetState at stopped.
                isStarted = true;

                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());

                return true;
            }
            catch (Exception e1)
            {
                SetLastException("StartRead", e1.Message);
                return false;
            }
        }

        // Остановить прослушку
        public bool StopRead()
        {
            try
            {
                // The flag is cleared first, so GetState reports stopped even if Stop throws.
                isStarted = false;

                if (tcpListener != null)
                    tcpListener.Stop();

                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());

                return true;
            }
            catch (Exception e1)
            {
                SetLastException("StopRead", e1.Message);
                return false;
            }
        }

        // Событие об ошибке
        private void TcpListener_OnException(Exception _Exception)
        {
            // Игнорировать ошибки - нет возможности нормально остановить TcpClient - мониторинг думает что нормальное закрытие это ошибка лога - журнал забит бесполезными сообщениями
            if (_Exception.Message.Contains("Поток находился в процессе прерывания"))
            {
                // This message comes from interrupting the read thread during Stop. Logging it
                // would flood the journal on every normal shutdown.
                return;
            }

            // Only the message text survives; a later error overwrites it.
            SetLastException("TcpListener_OnException", _Exception.Message);
        }

        // Результат
        private void TcpListener_OnResultReceived(AnalyzerDriver_Biochemical_BA400_Results _Results)
        {
            // Серриализовать результат
            string serializedResult = _Results.Pack();

            // Преобразовать результат
            ExternalDeviceResults _ConvertedResult = _Results.GetExternalDeviceResults(options);

            // Обработать результат
            DataReceived(serializedResult, _ConvertedResult);
        }

        // Запрос сведения о заявке
        private bool TcpListener_OnOrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            // The listener's lookup uses the same logging and subscription check as external
            // callers.
            return OrderContainerRequest(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);
        }

        //--------------------------------------------------
        // Событийные методы - Конец
        //--------------------------------------------------

        // Вернуть последнию ошибку
        public Exception GetLastException()
        {
            return lastException;
        }

        /// <summary>
        /// Returns false while options are unset, so an unconfigured driver is never auto-started.
        /// </summary>
        public bool IsNeedStartImmediatelly()
        {
            if (options == null)
                return false;

            return options.NeedStartImmediatelly;
        }
    }
}
