/*
 * Connects a hematology analyzer to the host program over TCP and turns each received measurement
 * set into the common result format. The host first calls SetOptions with a serialized options
 * string, then Init, which builds the TcpConnector_BC3600 and subscribes to its result and error
 * events, and then StartRead and StopRead to run and halt it. Each result from the connector is
 * serialized to XML, mapped to the configured rates through the current options and passed on
 * through DataReceivedEvent. Failures are logged under a name built from the device name and id,
 * and kept as the last exception the host can query.
 */
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace SimplexAnalyzerDriver_Hemotological_BC3600
{
    /// <summary>
    /// Driver state is the options, the connector and the started flag; the calls must run in the
    /// order SetOptions, Init, StartRead, because each step needs what the one before it created.
    /// </summary>
    public class AnalyzerDriver_Hemotological_BC3600 : AnalyzerDriver_Base
    {
        TcpConnector_BC3600 tcpConnector;
        AnalyzerDriver_Hemotological_BC3600_Options options;
        /// <summary>
        /// Starts as a generic error so GetLastException has something to return before any failure
        /// is recorded.
        /// </summary>
        Exception lastException = new Exception("Неизвестная ошибка");
        int externalDeviceId;
        string externalDeviceName = string.Empty;

        /// <summary>
        /// Set only by a successful StartRead and cleared by StopRead; connector errors do not
        /// change it, so GetState reflects the last start or stop request.
        /// </summary>
        bool isStarted;

        /// <summary>
        /// Задать информацию о последней выброшенной исключительной ситуации
        /// </summary>
        /// <param name="_FunctionName"></param>
        /// <param name="_ErrorMessage"></param>
        void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            // The log line carries the function name as a prefix, but the stored exception keeps
            // only the message text.
            Logger.SaveMessage(LogMessageType.Error, _FunctionName + ": " + _ErrorMessage, GetExternalDeviceLogName());
            this.lastException = new Exception(_ErrorMessage);
        }

        /// <summary>
        /// Данные получены
        /// </summary>
        /// <param name="_SerializedResult"></param>
        /// <param name="_ParsedResults"></param>
		public new event AnalyzerDriver_Base.DataReceivedDelegate DataReceivedEvent;
        /// <summary>
        /// Обращение к МИС за заявкой для идентификатора пробирки
        /// </summary>
        /// <param name="_OrderContainerNumber"></param>
        /// <returns>ИД заявки</returns>
        public new event AnalyzerDriver_Base.OrderContainerRequestDelegate OrderContainerRequestEvent;

        /// <summary>
        /// Обращение к МИС за списком всех заявок для идентификатора пробирки
        /// </summary>
        /// <param name="_OrderContainerNumber"></param>
        /// <returns>ИД заявки</returns>
        public new event AnalyzerDriver_Base.AllOrderContainersRequestDelegate AllOrderContainersRequestEvent;

        /// <summary>
        /// Данные получены
        /// </summary>
        /// <param name="_SerializedResult"></param>
        /// <param name="_ParsedResults"></param>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            // With no subscribers the event field is null, so it is checked before invoking; the
            // result is logged either way.
            if(DataReceivedEvent != null)
                DataReceivedEvent.Invoke(_SerializedResult, _ParsedResults);
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        /// <summary>
        /// Получить тип внешнего устройства
        /// </summary>
        /// <returns>Тип устройства</returns>
        public ExternalDeviceType GetExternalDeviceType() => ExternalDeviceType.Hemotological_BC3600;

        /// <summary>
        /// Метод получения последнего исключения
        /// </summary>
        /// <returns>последнее исключение</returns>
        public Exception GetLastException() => this.lastException;

        /// <summary>
        /// состояние модуля
        /// </summary>
        /// <returns></returns>
        public AnalyzerState GetState() => isStarted ? AnalyzerState.Started : AnalyzerState.Stopped;

        /// <summary>
        /// Функция инициализации
        /// </summary>
        /// <returns>истина - если все хорошо</returns>
        public bool Init()
        {
            try
            {
                // Init depends on a successful SetOptions, because the connector is built from the
                // options.
                if (options == null)
                    throw new Exception("Настройки не заданы");
                // The connector gets the options and the log name here; StartRead hands it the
                // options again before each start.
                tcpConnector = new TcpConnector_BC3600(options, GetExternalDeviceLogName());
                tcpConnector.OnResultReceived += TcpConnector_OnResultReceived;
                tcpConnector.OnException += TcpConnector_OnException;
                return true;
            }
            catch(Exception ex)
            {
                // GetCurrentMethod().Name gives "Init" as the prefix of the logged message.
                SetLastException(MethodBase.GetCurrentMethod().Name, ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Проверка наличия функции в драйвере
        /// </summary>
        /// <param name="_Feature"></param>
        /// <returns></returns>
        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            // Reports every feature as unsupported, which matches RunFeature rejecting every call.
            return false;
        }

        /// <summary>
        /// Получить необходимость подключения к анализатору в момент старта драйвера
        /// </summary>
        /// <returns></returns>
        public bool IsNeedStartImmediatelly()
        {
            // Before a successful SetOptions this returns false, so the host does not try to start
            // an unconfigured driver.
            if (options == null)
                return false;
            return options.NeedStartImmediatelly;
        }
        /// <summary>
        /// Запрос заявки для пробирки
        /// </summary>
        /// <param name="_OrderContainerNumber"></param>
        /// <param name="_OrderContainerInfo"></param>
        /// <param name="_ErrorMessage"></param>
        /// <returns></returns>
        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            // The out parameters must be assigned, so the caller gets an empty order info and an
            // error text along with false.
            _OrderContainerInfo = new OrderContainerInfo();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        /// <summary>
        /// Запрос всех заявоок для пробирки
        /// </summary>
        /// <param name="_OrderContainersInfo"></param>
        /// <param name="_ErrorMessage"></param>
        /// <returns></returns>
        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            // Same pattern as OrderContainerRequest: an empty list, an error text and false.
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        /// <summary>
        /// Выполнение функции
        /// </summary>
        /// <param name="_Feature"></param>
        /// <param name="_ObjectIn"></param>
        /// <param name="_ObjectOut"></param>
        /// <returns></returns>
        public bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            _ObjectOut = null;
            // Records an error under the name "RunFeature" whatever feature is asked for, and
            // leaves the output null.
            SetLastException(MethodBase.GetCurrentMethod().Name, "Функция не поддержвается");
            return false;
        }

        /// <summary>
        /// Упаковка настроек модуля
        /// </summary>
        /// <param name="_OptionsBase64"></param>
        /// <returns></returns>
        public bool GetOptions(out string _OptionsBase64)
        {
            // Assigned before the try so the caller receives an empty string when the driver has
            // no options.
            _OptionsBase64 = string.Empty;
            try
            {
                
                if (options == null)
                    throw new Exception("Модуль не инициализирован");
                _OptionsBase64 = options.Pack();
                return true;
            }
            catch(Exception ex)
            {
                // Stores the exception directly instead of calling SetLastException, so this
                // failure is not written to the log.
                this.lastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Распаковка настроек модуля
        /// </summary>
        /// <param name="_OptionsXml"></param>
        /// <returns></returns>
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName,  string _OptionsBase64)
        {
            try
            {
                // The id and name are stored before the options are parsed, so the log name
                // changes even when parsing then fails.
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);
                // Unpack catches every parse error and returns null, and casting null succeeds, so
                // a bad string ends in the null check below rather than in the catch.
                AnalyzerDriver_Hemotological_BC3600_Options newOptions = (AnalyzerDriver_Hemotological_BC3600_Options)new AnalyzerDriver_Hemotological_BC3600_Options().Unpack(_OptionsBase64);
                if (newOptions == null)
                {
                    SetLastException(nameof(SetOptions), "Настройки модуля не распознаны");
                    return false;
                }
                // When parsing fails the previous options stay in place; new options reach the
                // connector only at the next StartRead.
                this.options = newOptions;
                return true;
            }
            catch(Exception ex)
            {
                SetLastException(MethodBase.GetCurrentMethod().Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Запуск чтения
        /// </summary>
        /// <returns></returns>
        public bool StartRead()
        {
            try
            {
                // Needs both Init (for the connector) and SetOptions (for the options).
                if (tcpConnector == null || options == null)
                    throw new Exception("Настройки модуля не инициализированы");
                // Passing the options again lets a SetOptions call made after Init take effect on
                // each start.
                tcpConnector.SetOptions(options);
                if (!tcpConnector.Start())
                    throw tcpConnector.LastException;
                isStarted = true;
                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());
                return true;
            }
            catch(Exception ex)
            {
                SetLastException(MethodBase.GetCurrentMethod().Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Остановка чтения
        /// </summary>
        /// <returns></returns>
        public bool StopRead()
        {
            try
            {
                // Cleared before Stop runs, so GetState reports Stopped even if Stop throws.
                isStarted = false;
                if(tcpConnector != null)
                    tcpConnector.Stop();  
                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());
                return true;
            }
            catch(Exception ex)
            {
                SetLastException(MethodBase.GetCurrentMethod().Name, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Исключение в TcpListener
        /// </summary>
        private void TcpConnector_OnException(Exception _Exception)
        {
            // "System.Threading.ThreadInterruptedException" - особая ошибка в момент выключения потока, просто игнорируем
            if (_Exception.Message.Contains("Поток находился в процессе прерывания"))
                return;
            // The filter above matches the message text, so it applies only while the runtime
            // words that exception as shown; every other connector error is logged and stored
            // here.
            SetLastException("TcpListener_OnException", _Exception.Message);
        }

        /// <summary>
        /// Runs for each result the connector delivers: the raw results go out as XML and the
        /// mapped results are built with the options held at that moment.
        /// </summary>
        private void TcpConnector_OnResultReceived(AnalyzerDriver_Hemotological_BC3600_Results _Results)
        {
            var xmlRes = _Results.Pack();
            var results = _Results.GetExternalDeviceResults(options);
            this.DataReceived(xmlRes, results);
        }

        /// <summary>
        /// With a stored name X and id 7 this gives "X_7"; before SetOptions it is "_0".
        /// </summary>
        public string GetExternalDeviceLogName() => $"{externalDeviceName}_{externalDeviceId}";
    }

    /// <summary>
    /// XmlSerializer creates the object first and then sets the properties found in the XML, so the
    /// address and port defaults stay whenever those elements are absent.
    /// </summary>
    [Serializable, XmlRoot(ElementName = "BloodAnalizer_BC3600_Options")]
	public class AnalyzerDriver_Hemotological_BC3600_Options : AnalyzerDriver_BaseOptions
    {
        /// <summary>
        /// IP-адрес
        /// </summary>
        public string IpAddress { get; set; } = "127.0.0.1";

        /// <summary>
        /// Порт
        /// </summary>
        public int Port { get; set; } = 3600;

        /// <summary>
        /// Признак сохранения в лог всех сообщений, полученных от устройства. Полезно при отладке
        /// </summary>
        public bool SaveAllMessages { get; set; }

        /// <summary>
        /// Связь с ИД пробирки
        /// </summary>
        public string EDRateId { get; set; }

        /// <summary>
        /// Связь с полем, куда нужно сохранять значение ИД пробирки
        /// </summary>
        public string EDRateTextId { get; set; }

        /// <summary>
        /// Получить необходимость подключения к анализатору в момент старта драйвера
        /// </summary>
        public bool NeedStartImmediatelly { get; set; }

        /// <summary>
        /// Связи показателей устройства с показателями
        /// </summary>
        public List<ExternalDeviceRateBaseModel> DeviceRates { get; set; } = new List<ExternalDeviceRateBaseModel>();

        /// <summary>
        /// Serializes these options as XML text in UTF-8; SetOptions reads this format back through
        /// Unpack, and GetOptions returns it.
        /// </summary>
        public string Pack()
        {
            var ms = new MemoryStream();
            XmlSerializer xml = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC3600_Options));
            xml.Serialize(ms, this);
            ms.Position = 0;
            // GetBuffer returns the whole internal array, which can extend past the written length
            // with zero bytes; they turn into "\0" characters in the string, which Unpack strips.
            return System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
        } 

        public AnalyzerDriver_BaseOptions Unpack(string _SerializedOptions)
        {
            try
            {
                string temp = _SerializedOptions;
                // Removes the zero characters that Pack can leave at the end of the text before it
                // is parsed.
                temp = temp.Replace("\0", "");
                XmlSerializer oSerializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC3600_Options));
                MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(temp));
                object unpacked = oSerializer.Deserialize(stream);
                return (AnalyzerDriver_Hemotological_BC3600_Options)unpacked;
            }
            catch (Exception)
            {
                // Any failure, such as malformed XML or a different root element, gives null
                // instead of an exception; SetOptions treats null as unrecognized options.
                return null;
            }
        }

        /// <summary>
        /// Returns 25 codes, the same set handled by GetRateDescription and by GetRateValue in the
        /// results class.
        /// </summary>
        public string[] GetRateCodes()
        {
            return new List<string>()
            {
                "DATETIME", "BARCODE", "PATIENT", "BARCODE_PATIENT", "WBC", "LYM", "LYM_PROC", "RBC", "HGB", "MCV", "MCH", "MCHC",
                "RDW_CV", "RDW_SD", "HCT", "PLT", "MPV", "PDW", "PCT", "MID", "MID_PROC", "GRAN", "GRAN_PROC", "PLCC", "PLCR"
            }.ToArray();
        }
		/// <summary>
		/// Maps a rate code to a human-readable description; any code outside the 25 known ones
		/// gets the fallback text.
		/// </summary>
		public string GetRateDescription(string _RateCode)
		{
			switch (_RateCode) 
			{
				case "DATETIME": return "дата и время проведения анализа";
				case "BARCODE": return "код контейнера";
				case "PATIENT": return "информация о пациенте";
				case "BARCODE_PATIENT": return "информация о баркоде и пациенте";
				case "WBC": return "лейкоциты";
				case "LYM": return "абсолютное содержание лимфоцитов";
				case "LYM_PROC": return "относительное содержание лимфоцитов";
				case "RBC": return "эритроциты";
				case "HGB": return "гемоглобин";
				case "MCV": return "средний объем одного эритроцита";
				case "MCH": return "количество гемоглобина в одном эритроците";
				case "MCHC": return "показатель насыщения эритроцита гемоглобином";
				case "RDW_CV": return "распределение эритроцитов по объему";
				case "RDW_SD": return "разница в размерах между большими и малыми телами";
				case "HCT": return "гематокрит";
				case "PLT": return "тромбоциты";
				case "MPV": return "средний объем тромбоцитов";
				case "PDW": return "степень разброса эритроцитов по объему";
				case "PCT": return "тромбокрит";
				case "MID": return "абсолютное содержание средних клеток";
				case "MID_PROC": return "относительное содержание средних клеток";
				case "GRAN": return "абсолютное содержание гранулоцитов";
				case "GRAN_PROC": return "относительное содержание гранулоцитов";
				case "PLCC": return "абсолютное содержание больших тромбоцитов";
				case "PLCR": return "относительное содержание больших тромбоцитов";
				default: return "описание не задано";
			}
		}

		/// <summary>
		/// The four identifying codes (DATETIME, BARCODE, PATIENT, BARCODE_PATIENT) have no unit
		/// and fall to the default text, while PDW returns an empty string, which is distinct from
		/// that default.
		/// </summary>
		public string GetRateMeasure(string _RateCode)
		{
			switch (_RateCode) 
			{
				case "WBC": return "10^9/л";
				case "LYM": return "10^9/л";
				case "LYM_PROC": return "%";
				case "RBC": return "10^12/л";
				case "HGB": return "г/л";
				case "MCV": return "фл";
				case "MCH": return "пг";
				case "MCHC": return "г/л";
				case "RDW_CV": return "%";
				case "RDW_SD": return "фл";
				case "HCT": return "%";
				case "PLT": return "10^9/л";
				case "MPV": return "фл";
				case "PDW": return "";
				case "PCT": return "%";
				case "MID": return "10^9/л";
				case "MID_PROC": return "%";
				case "GRAN": return "10^9/л";
				case "GRAN_PROC": return "%";
				case "PLCC": return "10^9/л";
				case "PLCR": return "%";
				default: return "Единица измерения не задана";
			}
		}
    }

    /// <summary>
    /// Holds one measurement set as public fields; XmlSerializer writes each field as an element
    /// named after its rate code, which is also the key used by GetRateValue.
    /// </summary>
    [Serializable, XmlRoot(ElementName = "BloodAnalizer_BC3600_Results")]
    public class AnalyzerDriver_Hemotological_BC3600_Results : AnalyzerDriver_BaseResults
    {
        /// <summary>
        /// Starts as MinValue, not null, so GetRateValue formats a date unless the field is
        /// explicitly set to null.
        /// </summary>
        public DateTime? DATETIME = DateTime.MinValue;
        public string BARCODE;
        public string PATIENT;
        public string BARCODE_PATIENT;
        public string WBC;
        public string LYM;
        public string LYM_PROC;
        public string RBC;
        public string HGB;
        public string MCV;
        public string MCH;
        public string MCHC;
        public string RDW_CV;
        public string RDW_SD;
        public string HCT;
        public string PLT;
        public string MPV;
        public string PDW;
        public string PCT;
        public string MID;
        public string MID_PROC;
        public string GRAN;
        public string GRAN_PROC;
        public string PLCC;
        public string PLCR;

        /// <summary>
        /// Same serialization as the options Pack, including the possible trailing zero characters.
        /// </summary>
        public string Pack()
        {
            var ms = new MemoryStream();
            XmlSerializer xml = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC3600_Results));
            xml.Serialize(ms, this);
            ms.Position = 0;
            return System.Text.Encoding.UTF8.GetString(ms.GetBuffer());
        }


        /// <summary>
        /// Mirror of the options Unpack: strips zero characters and returns null on any parse
        /// failure.
        /// </summary>
        public AnalyzerDriver_BaseResults Unpack(string _SerializedResults)
        {
            try
            {
                string temp = _SerializedResults;
                temp = temp.Replace("\0", "");
                XmlSerializer oSerializer = new XmlSerializer(typeof(AnalyzerDriver_Hemotological_BC3600_Results));
                MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(temp));
                object unpacked = oSerializer.Deserialize(stream);
                return (AnalyzerDriver_Hemotological_BC3600_Results)unpacked;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Получить результаты в формате драйвера внешних устройств
        /// </summary>
        /// <param name="_Options"></param>
        /// <returns></returns>
        public ExternalDeviceResults GetExternalDeviceResults(AnalyzerDriver_BaseOptions _Options)
        {
            // The check is for the exact type, so a subclass of the options is rejected with an
            // exception naming both types.
            if (_Options.GetType() != typeof(AnalyzerDriver_Hemotological_BC3600_Options))
                throw new Exception($"Переданы настройки '{_Options.GetType().Name}' вместо '{typeof(AnalyzerDriver_Hemotological_BC3600_Options).Name}'");

            var options = (AnalyzerDriver_Hemotological_BC3600_Options)_Options;
            // The identifier and text start as the values of the configured codes; an empty or
            // unknown code gives an empty string.
            var externalDeviceResult = new ExternalDeviceResults()
            {
                Identifier = GetRateValue(options.EDRateId),
                Text = GetRateValue(options.EDRateTextId),
            };

            // Only rates listed in DeviceRates are included, each tied to its rate id.
            foreach (var rateCode in options.DeviceRates)
            {
                var externalDeviceRate = new ExternalDeviceRateResult()
                {
                    ExternalDeviceRateCode = rateCode.ExternalDeviceRateCode,
                    ExternalDeviceRateValue = GetRateValue(rateCode.ExternalDeviceRateCode),
                    RateId = rateCode.rateId
                };
                // Rates with a null or empty value are dropped; for example, if WBC is mapped but
                // the field is null, no WBC entry is added.
                if (!string.IsNullOrEmpty(externalDeviceRate.ExternalDeviceRateValue))
                    externalDeviceResult.ExternalDeviceRateValues.Add(externalDeviceRate);
            }

            // The identifier is replaced only when its code is also mapped in DeviceRates and has
            // a value; that value is the one GetRateValue gave above.
            var rate = externalDeviceResult.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateId);
            if (rate != null)
                externalDeviceResult.Identifier = rate.ExternalDeviceRateValue;
            rate = externalDeviceResult.ExternalDeviceRateValues.Find(x => x.ExternalDeviceRateCode == options.EDRateTextId);
            if (rate != null)
                externalDeviceResult.Text = rate.ExternalDeviceRateValue;

            return externalDeviceResult;
        }

        /// <summary>
        /// Maps a rate code to the matching field; an unknown or null code gives an empty string,
        /// and an unset field gives null.
        /// </summary>
        public string GetRateValue(string _RateCode)
        {
            switch (_RateCode)
            {
				// DATETIME is the one field turned into text here, in day.month.year
				// hours:minutes:seconds form, and a null value gives an empty string.
				case "DATETIME": return DATETIME != null ? DATETIME.Value.ToString("dd.MM.yyyy HH:mm:ss") : "";
				case "BARCODE": return BARCODE;
				case "PATIENT": return PATIENT;
				case "BARCODE_PATIENT": return BARCODE_PATIENT;
				case "WBC": return WBC;
				case "LYM": return LYM;
				case "LYM_PROC": return LYM_PROC;
				case "RBC": return RBC;
				case "HGB": return HGB;
				case "MCV": return MCV;
				case "MCH": return MCH;
				case "MCHC": return MCHC;
				case "RDW_CV": return RDW_CV;
				case "RDW_SD": return RDW_SD;
				case "HCT": return HCT;
				case "PLT": return PLT;
				case "MPV": return MPV;
				case "PDW": return PDW;
				case "PCT": return PCT;
				case "MID": return MID;
				case "MID_PROC": return MID_PROC;
				case "GRAN": return GRAN;
				case "GRAN_PROC": return GRAN_PROC;
				case "PLCC": return PLCC;
				case "PLCR": return PLCR;
                default: return "";
            }
        }
    }
}
