/*
 * Drives an A25 biochemical analyzer through shared folders. A FolderListener_A25 watches for
 * result files and raises parsed results, which this class maps with the module options into
 * ExternalDeviceResults and forwards through DataReceivedEvent. Orders go the other way:
 * RunFeature writes a tab-separated import.txt into the configured import folder. Calls must
 * follow SetOptions, then Init, then StartRead, with StopRead to halt, and each step checks that
 * the earlier one left options or folderListener set. Failures are not thrown to callers: methods
 * return false and keep the message for GetLastException.
 */
using System;
using System.Collections.Generic;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System.IO;
using System.Text;

namespace SimplexAnalyzerDriver_Biochemical_A25
{
    public class AnalyzerDriver_Biochemical_A25 : AnalyzerDriver_Base //СВОЙ КЛАСС
    {
        /// <summary>
        /// Set only by SetOptions after a successful unpack. Init, StartRead, RunFeature,
        /// GetOptions and result handling all refuse to work while it is null.
        /// </summary>
        private AnalyzerDriver_Biochemical_A25_Options options = null; //настройки модуля
        /// <summary>
        /// Created anew by each Init and started or stopped by StartRead and StopRead; null until
        /// the first Init.
        /// </summary>
        private FolderListener_A25 folderListener = null; //слушатель папки

        /// <summary>
        /// Part of the log name built by GetExternalDeviceLogName, so log entries written before
        /// SetOptions carry id 0.
        /// </summary>
        private int externalDeviceId = 0; //id внешнего устройства
        /// <summary>
        /// Starts as a generic error so GetLastException never returns null, even before any
        /// failure.
        /// </summary>
        private Exception lastException = new Exception("Неизвестная ошибка"); //последняя ошибка
        /// <summary>
        /// Set true only after the listener has started and false after it has stopped; GetState
        /// reports it.
        /// </summary>
        private bool isStarted = false; //признак запущенного модуля

        private string externalDeviceName = string.Empty;

        public event AnalyzerDriver_Base.DataReceivedDelegate DataReceivedEvent; //делегат отправки полученных результатов драйвером
        public event AnalyzerDriver_Base.OrderContainerRequestDelegate OrderContainerRequestEvent; //делегат запроса получения данных о контейнере драйвером
        public event AnalyzerDriver_Base.AllOrderContainersRequestDelegate AllOrderContainersRequestEvent; //делегат запроса о получения всех контейнеров, находящихся в пробирочнице

        //записать в лог ошибку и записать последнюю ошибку
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            // Logs under the device log name, then replaces lastException with a fresh Exception
            // that carries only the message text, so the original exception type and stack trace
            // are not kept.
            Logger.SaveMessage(LogMessageType.Error, $"{_FunctionName}: {_ErrorMessage}", GetExternalDeviceLogName());
            lastException = new Exception(_ErrorMessage);
        }

        //отослать данные наверх
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            // Subscribers run first and the log entry is written afterwards, whether or not anyone
            // is subscribed; an exception thrown by a subscriber skips the log entry.
            if (DataReceivedEvent != null)
                DataReceivedEvent(_SerializedResult, _ParsedResults);
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        #region РЕАЛИЗАЦИЯ ИНТЕРФЕЙСА

        //получить полное имя(название+id драйвера) для установки в лог
        public string GetExternalDeviceLogName()
        {
            // The enum value prints as its name, so id 7 gives 'Biochemical_A25_7'.
            return $"{GetExternalDeviceType()}_{externalDeviceId}";
        }

        //получить тип драйвера
        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Biochemical_A25;
        }

        //получить состояние драйвера вида "запущен или не запущен"
        public AnalyzerState GetState()
        {
            return isStarted ? AnalyzerState.Started : AnalyzerState.Stopped;  
        }

        //инициализация драйвера
        public bool Init()
        {
            try
            {
                // SetOptions must run first. Init with no options fails before touching the
                // existing listener, which is left as it was.
                if (options == null)
                    throw new Exception("Модуль не инициализирован");

                // Each Init makes a new listener. Calling Init again after StartRead stops the
                // running one first.
                if (GetState() == AnalyzerState.Started)
                    StopRead();
                // The listener gets only the log name here; it receives the options later, in
                // StartRead.
                folderListener = new FolderListener_A25(GetExternalDeviceLogName());
                // отправляет результаты вверх
                folderListener.OnResultReceived += FolderListener_OnResultReceived;
                // при получении jаннных возможны логические ошибки на их стороне, в эемом случае мы их обрабатываем события OnException
                folderListener.OnException += FolderListener_OnException;
            }
            catch (Exception ex)
            {
                SetLastException("Init", ex.Message);
                return false;
            }

            return true;
        }

        //при ошибки при получении данных, мы сохраняем их в лог, а также сохраняем последнюю ошибку
        private void FolderListener_OnException(Exception _Exception)
        {
            // Messages containing this thread-abort wording are dropped, so they neither reach the
            // log nor replace lastException.
            if (_Exception.Message.Contains("Поток находился в процессе прерывания"))
                return;

            SetLastException("FolderListener_OnException", _Exception.Message);
        }

        //нам пришли данные, мы в лог также записываем результаты и отсылаем их наверх через DataReceived
        private void FolderListener_OnResultReceived(AnalyzerDriver_Biochemical_A25_Results _Results)
        {
            // Results that arrive while options is null are discarded, because the options decide
            // which rate values go into ExternalDeviceResults.
            if (options == null)
                return;

            // The results travel upward twice: as XML text from Pack and as the mapped
            // ExternalDeviceResults.
            string serializedResults = _Results.Pack();
            ExternalDeviceResults externalDeviceResults = _Results.GetExternalDeviceResults(options);

            DataReceived(serializedResults, externalDeviceResults);
        }

        //проверить разрешена ли данная фтчи в драйвере
        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            // Only manual sending of LIS orders is supported, and RunFeature rejects every other
            // feature.
            if (_Feature == AnalyzerDriverFeature.AllowManualReceiveOrdersFromLIS)
                return true;

            return false;
        }

        //запустить фичу в драйвере
        public bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            // Assigned before anything can fail, so the out parameter is set even on the false
            // path.
            _ObjectOut = null;

            try
            {
                if (_Feature == AnalyzerDriverFeature.AllowManualReceiveOrdersFromLIS)
                {
                    if (_ObjectIn == null)
                        throw new Exception("Требуется передать объект типа 'AnalyzerDriverFeature_OrdersFromLIS'");

                    // An exact type match is required, so a subclass of
                    // AnalyzerDriverFeature_OrdersFromLIS is rejected.
                    if (_ObjectIn.GetType() != typeof(AnalyzerDriverFeature_OrdersFromLIS))
                        throw new Exception("Для реализации фичи 'AllowManualReceiveOrdersFromLIS' передаваемый объект должен быть типа 'AnalyzerDriverFeature_OrdersFromLIS'");

                    if (options == null)
                        throw new Exception("Не заданы настройки модуля");


                    AnalyzerDriverFeature_OrdersFromLIS orderFromLIS = (AnalyzerDriverFeature_OrdersFromLIS)_ObjectIn;

                    string path = Path.Combine(options.FoulderImport, "import.txt");

                    // Any previous import file is deleted before the new lines are built. If no
                    // lines result, the folder is left without one.
                    if (File.Exists(path))
                        File.Delete(path);

                    List<string> importLines = new List<string>();

                    foreach (var container in orderFromLIS.Containers)
                    {
                        foreach (var rateId in container.RateIdList)
                        {
                            // Rate ids with no DeviceRates entry are skipped. When one id has
                            // several entries, Find returns the first.
                            var extDevicesRates = options.DeviceRates.Find(x => x.rateId == rateId);
                            if (extDevicesRates != null)
                            {
                                // A null device code becomes an empty string and still produces a
                                // line. The checks below rewrite codes containing underscores into
                                // spellings with spaces or hyphens (UREA_UV becomes 'UREA UV',
                                // g_GT becomes 'g-GT'). Every other code, including unlisted ones
                                // such as HbA1C, is written unchanged.
                                string extDevicesRatesCode = extDevicesRates.ExternalDeviceRateCode ?? "";
                                if (extDevicesRatesCode == "ALT")
                                {
                                    extDevicesRatesCode = "ALT";
                                }
                                if (extDevicesRatesCode == "AST")
                                {
                                    extDevicesRatesCode = "AST";
                                }
                                if (extDevicesRatesCode == "CREATININE")
                                {
                                    extDevicesRatesCode = "CREATININE";
                                }
                                if (extDevicesRatesCode == "GLUCOSE")
                                {
                                    extDevicesRatesCode = "GLUCOSE";
                                }
                                if (extDevicesRatesCode == "CHOLESTEROL")
                                {
                                    extDevicesRatesCode = "CHOLESTEROL";
                                }
                                if (extDevicesRatesCode == "ALP_DEA")
                                {
                                    extDevicesRatesCode = "ALP-DEA";
                                }
                                if (extDevicesRatesCode == "MAGNESIUM")
                                {
                                    extDevicesRatesCode = "MAGNESIUM";
                                }
                                if (extDevicesRatesCode == "UREA_UV")
                                {
                                    extDevicesRatesCode = "UREA UV";
                                }
                                if (extDevicesRatesCode == "g_GT")
                                {
                                    extDevicesRatesCode = "g-GT";
                                }
                                if (extDevicesRatesCode == "AMYLASE_DIRECT")
                                {
                                    extDevicesRatesCode = "AMYLASE DIRECT";
                                }
                                if (extDevicesRatesCode == "CALCIUM_ARSENAZO")
                                {
                                    extDevicesRatesCode = "CALCIUM ARSENAZO";
                                }
                                if (extDevicesRatesCode == "TRIGLYCERIDES")
                                {
                                    extDevicesRatesCode = "TRIGLYCERIDES";
                                }
                                if (extDevicesRatesCode == "ASO")
                                {
                                    extDevicesRatesCode = "ASO";
                                }
                                if (extDevicesRatesCode == "ADA")
                                {
                                    extDevicesRatesCode = "ADA";
                                }
                                if (extDevicesRatesCode == "BILIRUBIN_TOTAL")
                                {
                                    extDevicesRatesCode = "BILIRUBIN TOTAL";
                                }
                                if (extDevicesRatesCode == "ALP_AMP")
                                {
                                    extDevicesRatesCode = "ALP-AMP";
                                }
                                if (extDevicesRatesCode == "CHOL_HDL_DIRECT")
                                {
                                    extDevicesRatesCode = "CHOL HDL DIRECT";
                                }
                                if (extDevicesRatesCode == "BILIRUBIN_DIRECT")
                                {
                                    extDevicesRatesCode = "BILIRUBIN DIRECT";
                                }
                                if (extDevicesRatesCode == "CRP")
                                {
                                    extDevicesRatesCode = "CRP";
                                }
                                if (extDevicesRatesCode == "FERRITIN")
                                {
                                    extDevicesRatesCode = "FERRITIN";
                                }
                                if (extDevicesRatesCode == "IRON_FERROZINE")
                                {
                                    extDevicesRatesCode = "IRON FERROZINE";
                                }
                                if (extDevicesRatesCode == "PROTEIN_TOTAL")
                                {
                                    extDevicesRatesCode = "PROTEIN TOTAL";
                                }
                                if (extDevicesRatesCode == "CHOL_LDL_DIRECT")
                                {
                                    extDevicesRatesCode = "CHOL LDL DIRECT";
                                }
                                if (extDevicesRatesCode == "URIC_ACID")
                                {
                                    extDevicesRatesCode = "URIC ACID";
                                }
                                if (extDevicesRatesCode == "BILI_DIRECT_DPD")
                                {
                                    extDevicesRatesCode = "BILI DIRECT DPD";
                                }
                                if (extDevicesRatesCode == "RF")
                                {
                                    extDevicesRatesCode = "RF";
                                }
                                // Builds one line per container and matched rate: five
                                // tab-separated fields, of which the first, second and last are
                                // fixed. Example: barcode 12345 with a rate mapped to UREA_UV
                                // gives N, SER, 12345, UREA UV and T15, joined by tabs.
                                importLines.Add($"{"N"}\t{"SER"}\t{container.Barcode}\t{extDevicesRatesCode}\t{"T15"}");
                            }
                        }
                    }

                    // With zero lines nothing is written and the call fails. Otherwise the lines
                    // are joined with CRLF, with no trailing line break.
                    if (importLines.Count > 0)
                    {
                        string result = string.Join("\r\n", importLines);
                        // File.WriteAllText writes UTF-8 without a byte order mark. The copy saved
                        // through Logger uses the same UTF-8 bytes under a name timestamped to the
                        // millisecond.
                        File.WriteAllText(path, result);
                        byte[] bytes = Encoding.UTF8.GetBytes(result);
                        Logger.SaveFile(GetExternalDeviceLogName(), $"Message_import_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref bytes);
                        importLines.Clear();
                    }
                    else
                        throw new Exception("Нет записей для передачи в анализатор");

                    Logger.SaveMessage(LogMessageType.Information, "Передано задание анализатору", GetExternalDeviceLogName());
                }
                else
                {
                    throw new Exception("Операция не поддерживается");
                }
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("RunFeature", ex.Message);
                return false;
            }
        }

        //получить текущие настройки, чтобы в файл сохранить
        public bool GetOptions(out string _OptionsBase64)
        {
            // Assigned first, so the out value is an empty string rather than unset when the
            // method fails.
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
                // Unlike the other failure paths, this one stores the caught exception itself and
                // writes nothing to the log.
                lastException = ex;
                return false;
            }
        }

        //присвоить настройки драйвера
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            // The id and name are stored before the options are checked. They therefore change
            // even when unpacking fails and the old options stay.
            externalDeviceId = _ExternalDeviceId;
            externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);
            // Unpack returns null for text that is not valid XML for this options type, and that
            // null becomes a false result below.
            AnalyzerDriver_Biochemical_A25_Options newOptions = new AnalyzerDriver_Biochemical_A25_Options().Unpack(_OptionsBase64) as AnalyzerDriver_Biochemical_A25_Options;

            if (newOptions == null)
            {
                SetLastException("SetOptions", "Настройки модуля не распознаны");
                return false;
            }

            // Result mapping in FolderListener_OnResultReceived reads this field, so it uses the
            // new object at once. The listener is handed the object only in StartRead, through
            // folderListener.SetOptions.
            options = newOptions;
            return true;
        }

        //запустить слушателя папки, настройки берутся из настроек модуля
        public bool StartRead()
        {
            try
            {
                // Needs both SetOptions and Init to have run.
                if (options == null || folderListener == null)
                    throw new Exception("Модуль не инициализирован");

                // Options are passed to the listener on every start, so settings changed since
                // Init apply from this point.
                folderListener.SetOptions(options);

                // On a failed start the listener's own LastException is rethrown, so its message
                // ends up in lastException.
                if (!folderListener.Start())
                    throw folderListener.LastException;

                isStarted = true;
                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());

                return true;
            }
            catch (Exception ex)
            {
                SetLastException("StartRead", ex.Message);
                return false;
            }
        }

        //остановить слушателя
        public bool StopRead()
        {
            try
            {
                if (folderListener == null)
                    throw new Exception("Модуль не инициализирован");

                // isStarted is cleared only if Stop returns without throwing.
                folderListener.Stop();
                
                isStarted = false;
                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("StopRead", ex.Message);
                return false;
            }
        }

        //получить последнюю ошибку
        public Exception GetLastException()
        {
            return lastException;
        }

        //признак необходимости запуска модуля сразу
        public bool IsNeedStartImmediatelly()
        {
            // Without options the module never asks to be started immediately.
            if (options == null)
                return false;

            return options.NeedStartImmediatelly;
        }

        //позволить пользователю запросить данные о контейнере по его номеру
        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            // With no subscriber the request fails at once and nothing is logged.
            if (OrderContainerRequestEvent == null)
            {
                _OrderContainerInfo = new OrderContainerInfo();
                _ErrorMessage = "На событие получения сведения о контейнере по его номеру служба не подписана";
                return false;
            }

            Logger.SaveMessage(LogMessageType.Information, $"Устройство запросило сведения о контейнере '{_OrderContainerNumber}'", GetExternalDeviceLogName());

            // The subscriber fills both out values. The outcome is logged as information on
            // success and as a warning otherwise.
            bool result = OrderContainerRequestEvent(_OrderContainerNumber, out _OrderContainerInfo, out _ErrorMessage);

            if (result)
                Logger.SaveMessage(LogMessageType.Information, "Данные получены", GetExternalDeviceLogName());
            else
                Logger.SaveMessage(LogMessageType.Warning, "Данные не были получены", GetExternalDeviceLogName());

            return result;
        }

        /// <summary>
        /// Always fails with an empty list and a not-implemented message, whatever the state.
        /// </summary>
        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        #endregion
    }
}
