using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Xml.Serialization;

using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Hemotological_Mythic18
{
    /// <summary>
    /// Драйвер гематологического анализатора Mythic 18
    /// </summary>
    public class AnalyzerDriver_Hemotological_Mythic18 : AnalyzerDriver_Base
    {
        private Exception lastException = new Exception("Неизвестная ошибка");
        UdpListener udpListener;
        AnalyzerDriver_Hemotological_Mythic18_Options options;
        int externalDeviceId;
        string externalDeviceName = string.Empty;
        bool isStarted;

        /// <summary>
        /// Событие полуения результатов
        /// </summary>
        public event AnalyzerDriver_Base.DataReceivedDelegate DataReceivedEvent;
        /// <summary>
        /// Запрос заказа
        /// </summary>
        public event AnalyzerDriver_Base.OrderContainerRequestDelegate OrderContainerRequestEvent;
        /// <summary>
        /// Запрос всех заказов
        /// </summary>
        public event AnalyzerDriver_Base.AllOrderContainersRequestDelegate AllOrderContainersRequestEvent;

        /// <summary>
        /// Запись ошибки
        /// </summary>
        /// <param name="_FunctionName"></param>
        /// <param name="_ErrorMessage"></param>
        void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, $"{_FunctionName}: {_ErrorMessage}", GetExternalDeviceLogName());
            lastException = new Exception(_ErrorMessage);
        }

        /// <summary>
        /// Обработка полученного результата
        /// </summary>
        /// <param name="_SerializedResult">результат в сериализованном виде</param>
        /// <param name="_ParsedResults">результат в десериализованном виде</param>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            DataReceivedEvent?.Invoke(_SerializedResult, _ParsedResults);
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        /// <summary>
        /// Получить имя драйвера для логирования
        /// </summary>
        /// <returns></returns>
        public string GetExternalDeviceLogName()
        {
            return $"{externalDeviceName}_{externalDeviceId}";
        }

        /// <summary>
        /// Получить последнюю ошибку
        /// </summary>
        /// <returns></returns>
        public Exception GetLastException()
        {
            return lastException;
        }

        /// <summary>
        /// Получить настройки
        /// </summary>
        /// <param name="_OptionsBase64">настройки в сериализованном виде</param>
        /// <returns></returns>
        public bool GetOptions(out string _OptionsBase64)
        {
            _OptionsBase64 = string.Empty;
            try
            {
                if (options == null) throw new Exception("Модуль не инициализирован");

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
        /// Установить настройки
        /// </summary>
        /// <param name="_OptionsBase64">настройки в сериализованном виде</param>
        /// <param name="_ExternalDeviceId">id внешнего устройства</param>
        /// <param name="_ExternalDeviceName">имя внешнего устройства</param>
        /// <returns></returns>
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);

                var newOptions = (AnalyzerDriver_Hemotological_Mythic18_Options)new AnalyzerDriver_Hemotological_Mythic18_Options().Unpack(_OptionsBase64);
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
        /// Инициализация
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            try
            {
                if (options == null) throw new Exception("Настройки не заданы");

                //Создание подключения
                udpListener = new UdpListener(options, GetExternalDeviceLogName());

                //Привязка обработчика результатов
                udpListener.OnResultReceived += UdpListener_OnResultReceived;
                //Привязка обработчика ошибок подключения
                udpListener.OnException += UdpListener_OnException;

                return true;
            }
            catch (Exception ex)
            {
                SetLastException("Init", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Проверка поддержки драйвера той или иной функции
        /// </summary>
        /// <param name="_Feature">проверяемая функция</param>
        /// <returns></returns>
        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            switch (_Feature)
            {
                default:
                    return false;
            }
        }

        /// <summary>
        /// Флаг необходимости запуска при старте приложения
        /// </summary>
        /// <returns></returns>
        public bool IsNeedStartImmediatelly()
        {
            if (options == null) return false;

            return options.NeedStartImmediatelly;
        }

        /// <summary>
        /// Запуск функции
        /// </summary>
        /// <param name="_Feature">запускаемая функция</param>
        /// <param name="_ObjectIn">параметры для выполнения функции</param>
        /// <param name="_ObjectOut">результаты выполнения функции</param>
        /// <returns>удачно или нет выполнилась функция</returns>
        public bool RunFeature(AnalyzerDriverFeature _Feature, object? _ObjectIn, out object? _ObjectOut)
        {
            _ObjectOut = null;
            SetLastException("RunFeature", "Функция не поддерживается");
            return false;
        }

        /// <summary>
        /// Запрос статуса анализатора
        /// </summary>
        /// <returns></returns>
        public AnalyzerState GetState()
        {
            if (!isStarted) return AnalyzerState.Stopped;
            else return AnalyzerState.Started;
        }

        /// <summary>
        /// Запрос типа драйвера
        /// </summary>
        /// <returns></returns>
        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Hemotological_Mythic18;
        }

        /// <summary>
        /// Запуск считывания
        /// </summary>
        /// <returns>удачность запуска</returns>
        public bool StartRead()
        {

            try
            {
                if (udpListener == null || options == null) throw new Exception("Настройки модуля не инициализированы");

                udpListener.SetOptions(options);
                if (!udpListener.Start()) throw new Exception("Не удалось запустить прослушивание порта");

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

        /// <summary>
        /// Остановка считывания
        /// </summary>
        /// <returns></returns>
        public bool StopRead()
        {
            try
            {
                isStarted = false;

                if (udpListener != null) udpListener.Stop();

                Logger.SaveMessage(LogMessageType.Information, $"Модуль остановлен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("StopRead", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Запрос заказа по номеру контейнера
        /// </summary>
        /// <param name="_OrderContainerNumber">Запрашиваемый номер контейнера</param>
        /// <param name="_OrderContainerInfo">Информация о заказе по номеру контейнера</param>
        /// <param name="_ErrorMessage">Сообщение об ошибке</param>
        /// <returns></returns>
        public bool OrderContainerRequest(string _OrderContainerNumber,
                                             out OrderContainerInfo _OrderContainerInfo,
                                             out string _ErrorMessage)
        {
            _OrderContainerInfo = new OrderContainerInfo();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        /// <summary>
        /// Запрос всех заказов
        /// </summary>
        /// <param name="_OrderContainersInfo"></param>
        /// <param name="_ErrorMessage"></param>
        /// <returns></returns>
        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo,
                                                  out string _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        private void UdpListener_OnException(Exception _Exception)
        {
            if (_Exception.Message.Contains("Поток находился в процессе прерывания")) return;

            SetLastException("TcpListener_OnException", _Exception.Message);
        }

        /// <summary>
        /// Обработчик получения результата
        /// </summary>
        /// <param name="_Results"></param>
        private void UdpListener_OnResultReceived(AnalyzerDriver_Hemotological_Mythic18_Results _Results)
        {
            string serializedResults = _Results.Pack();
            ExternalDeviceResults parsedResults = _Results.GetExternalDeviceResults(options!);
            DataReceived(serializedResults, parsedResults);
        }
    }
}
