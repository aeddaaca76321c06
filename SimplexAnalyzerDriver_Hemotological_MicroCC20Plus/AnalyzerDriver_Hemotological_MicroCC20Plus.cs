/*
 * Serial-port driver for a hematology analyzer that reads result reports on a background thread
 * and passes them to the host through DataReceivedEvent. SetOptions unpacks the settings and
 * builds the code-to-field map, and Init creates the port. StartRead launches a thread that opens
 * the port and collects bytes until the buffer ends with a fixed terminator sequence. Each
 * completed buffer is decoded and split into records starting with "R,". Each record is mapped by
 * position and by indicator code into a results object, which is packed and handed to
 * DataReceived. lastException and the log name, shared by all methods, record the latest failure,
 * and StopRead clears the flag the reader loop polls.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using System;
using System.Collections.Generic;
using SimplexAnalyzerDriver_Common;
using System.IO.Ports;
using System.Threading;
using System.Linq;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Hemotological_MicroCC20Plus
{
    /// <summary>
    /// Implements the methods the host calls; Read, Parse and everything they call run on the
    /// reader thread and share the fields below with the host's calls.
    /// </summary>
    public class AnalyzerDriver_Hemotological_MicroCC20Plus : AnalyzerDriver_Base
    {
        // Общие переменные модуля
        private Exception lastException = new Exception("Неизвестная ошибка");
        /// <summary>
        /// Set by SetOptions from the host-supplied name; with externalDeviceId it forms the log
        /// name, so before SetOptions the log name is just "_0".
        /// </summary>
        private string externalDeviceName = string.Empty;
        /// <summary>
        /// Null until Init; while it is null SetComPortOptions does nothing and Read returns at
        /// once.
        /// </summary>
        private SerialPort? COMPort;
        /// <summary>
        /// Replaced as a whole by SetOptions; while it is null Parse discards received data and
        /// GetOptions fails.
        /// </summary>
        AnalyzerDriver_Hemotological_MicroCC20Plus_Options? options;
        /// <summary>
        /// Polled by the reader loop between drains of the port buffer; StartRead sets it, and
        /// StopRead and a failing reader thread clear it.
        /// </summary>
        private bool continueReading;
        /// <summary>
        /// Header names assigned by position to the first 16 comma-separated tokens of a record, so
        /// "Head" receives the leading "R" token and "No" the token after it.
        /// </summary>
        private string[] startParameters = { "Head", "No", "TestingDate", "TestingTime", "Name", "Gender",
                                            "Age", "AgeRecord", "SampleType", "ReferenceValue", "MedicalNo",
                                            "BedNo", "Department", "Sender", "Analyst", "Checker" };
        /// <summary>
        /// Maps indicator codes as the device sends them to results field names, e.g. "LYM#" to
        /// "LYMsharp"; empty until SetOptions succeeds.
        /// </summary>
        private Dictionary<string, string> parameters = new Dictionary<string, string>();
        private int externalDeviceId;
        /// <summary>
        /// The only input to GetState; it records whether StartRead was called, not whether the
        /// port is actually open.
        /// </summary>
        private bool isStarted;

        // Событие, в которое сообщаем о том, что считали результат
        public event DataReceivedDelegate? DataReceivedEvent;
        public event OrderContainerRequestDelegate? OrderContainerRequestEvent;
        public event AllOrderContainersRequestDelegate? AllOrderContainersRequestEvent;

        /// <summary>
        /// Logs the message with the calling function's name under the device log name, then
        /// replaces lastException with a new exception holding only the message, so the original
        /// exception type and stack trace are not kept.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, _FunctionName + ": " + _ErrorMessage, GetExternalDeviceLogName());
            lastException = new Exception(_ErrorMessage);
        }
        /// <summary>
        /// Called from ParsePackage on the reader thread: raises DataReceivedEvent if any handler
        /// is attached, then logs the identifier and text of the results whether or not anyone
        /// listened.
        /// </summary>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            if (DataReceivedEvent != null)
                DataReceivedEvent(_SerializedResult, _ParsedResults);

            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        /// <summary>
        /// Example: externalDeviceName "Lab" and id 5 give "Lab_5".
        /// </summary>
        public string GetExternalDeviceLogName()
        {
            return $"{externalDeviceName}_{externalDeviceId}";
        }

        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Hemotological_MicroCC20Plus;
        }

        public Exception GetLastException()
        {
            return lastException;
        }

        public AnalyzerState GetState()
        {
            if (!isStarted)
                return AnalyzerState.Stopped;

            return AnalyzerState.Started;
        }

        /// <summary>
        /// Creates the port object and applies the port settings that SetOptions configured.
        /// </summary>
        public bool Init()
        {
            COMPort = new SerialPort();
            SetComPortOptions();
            return true;
        }
        /// <summary>
        /// No optional feature is supported: every feature reports false, matching RunFeature,
        /// which always fails.
        /// </summary>
        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            return false;
        }

        public bool IsNeedStartImmediatelly()
        {
            // Reports false until SetOptions has succeeded at least once.
            if (options == null)
                return false;

            return options.NeedStartImmediatelly;
        }
        /// <summary>
        /// Container lookups are not supported: returns false with an empty info object and an
        /// error text, without changing lastException.
        /// </summary>
        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo? _OrderContainerInfo, out string? _ErrorMessage)
        {
            _OrderContainerInfo = new OrderContainerInfo();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        /// <summary>
        /// Same as OrderContainerRequest, with an empty list.
        /// </summary>
        public bool AllOrderContainersRequest(out List<OrderContainerInfo>? _OrderContainersInfo, out string? _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        /// <summary>
        /// Records a failure in lastException on every call, so calling it overwrites the previous
        /// latest error.
        /// </summary>
        public bool RunFeature(AnalyzerDriverFeature _Feature, object? _ObjectIn, out object? _ObjectOut)
        {
            _ObjectOut = null;
            SetLastException("RunFeature", "Функция не поддерживается");
            return false;
        }

        /// <summary>
        /// Получить текущие настройки
        /// </summary>
        /// <returns>true - получение настроек прошло успешно, false - получение настроек закончилось ошибкой</returns>
        public bool GetOptions(out string _OptionsBase64)
        {
            // Cleared first so a failure returns an empty string rather than stale text.
            _OptionsBase64 = string.Empty;

            try
            {
                if (options == null)
                    throw new Exception("Модуль не инициализирован");

                // Pack yields the settings as XML text produced by XmlSerializer.
                _OptionsBase64 = options.Pack();
                return true;
            }
            catch (Exception ex)
            {
                // Stored directly without logging, unlike the SetLastException path used
                // elsewhere.
                lastException = ex;
                return false;
            }
        }

        /// <summary>
        /// Установить настройки
        /// </summary>
        /// <param name="_ExternalDeviceId">Идентификатор устройства</param>
        /// <param name="_ExternalDeviceName">Название устройства</param>
        /// <param name="_OptionsBase64">Настройки в base64</param>
        /// <returns>true - установка прошла успешно, false - установка закончилась ошибкой</returns>
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                // Id and name are stored before the options are checked, so a rejected call still
                // changes the log name used for its own error message.
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);

                // Проверяем корректность переданных опций
                AnalyzerDriver_Hemotological_MicroCC20Plus_Options newOptions = new AnalyzerDriver_Hemotological_MicroCC20Plus_Options();

                // Конвертация из строки
                AnalyzerDriver_Hemotological_MicroCC20Plus_Options? unpackOptions = (AnalyzerDriver_Hemotological_MicroCC20Plus_Options?)newOptions.Unpack(_OptionsBase64);
                // Unpack returns null on any deserialization failure; the previous options and
                // indicator map then stay in force.
                if (unpackOptions == null)
                {
                    SetLastException("SetOptions", "Настройки модуля не распознаны");
                    return false;
                }

                // Применяем опции
                options = unpackOptions as AnalyzerDriver_Hemotological_MicroCC20Plus_Options;

                // Устанавливаем все параметры модуля
                SetComPortOptions();
                // Rebuilds the indicator map on each successful call; ParsePackage recognizes
                // indicator codes only after this has run.
                InitializeParameters();
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("SetOptions", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Запустить считывание данных
        /// </summary>
        /// <returns>true - запуск прошел успешно, false - запуск закончился ошибкой</returns>
        public bool StartRead()
        {
            try
            {
                // Запускаем считывание в отдельном потоке
                continueReading = true;

                // Set before the thread starts, so GetState reports Started even if opening the
                // port later fails on the reader thread.
                isStarted = true;
                // Runs Read until continueReading drops or an exception escapes; the wrapper then
                // clears the flag and records the error, which Read has already logged once. The
                // thread is a foreground thread by default, so the process does not exit while the
                // loop runs.
                Thread readThread = new Thread(() => {
                    try
                    {
                        Read();
                    }
                    catch (Exception ex)
                    {
                        continueReading = false;
                        SetLastException("StartRead", ex.Message);
                    }
                });
                readThread.Start();
                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());

                return true;
            }
            catch (Exception ex)
            {
                // Reached only if creating or starting the thread throws; resetting the flag makes
                // GetState report Stopped.
                isStarted = false;
                SetLastException("StartRead", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Остановить считывание данных, вызывается до закрытия ПО 
        /// </summary>
        /// <returns>true - остановка прошла успешно, false - остановка закончилась ошибкой</returns>
        public bool StopRead()
        {
            // Останавливаем считывание в отдельном потоке
            continueReading = false;
            
            // The reader loop checks continueReading only between polls. The one-second wait gives it
            // time to leave the loop and close the port. It is not a join, so the port may still
            // be open when this returns.
            Thread.Sleep(1000);
            isStarted = false;
            Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());
            return true;
        }

        /// <summary>
        /// Keys are the device codes; values are results field names, and ParsePackage also stores
        /// each unit under the name plus "_unit".
        /// </summary>
        private void InitializeParameters()
        {
            // Cleared because SetOptions can run more than once and Dictionary.Add throws on a key
            // already present.
            parameters.Clear();

            parameters.Add("WBC", "WBC");
            parameters.Add("LYM#", "LYMsharp");
            parameters.Add("MID#", "MIDsharp");
            parameters.Add("GRA#", "GRAsharp");
            parameters.Add("LYM%", "LYMpercent");
            parameters.Add("MID%", "MIDpercent");
            parameters.Add("GRA%", "GRApercent");
            parameters.Add("RBC", "RBC");
            parameters.Add("HGB", "HGB");
            parameters.Add("MCHC", "MCHC");
            parameters.Add("MCH", "MCH");
            parameters.Add("MCV", "MCV");
            parameters.Add("RDW-CV", "RDW_CV");
            parameters.Add("RDW-SD", "RDW_SD");
            parameters.Add("HCT", "HCT");
            parameters.Add("PLT", "PLT");
            parameters.Add("MPV", "MPV");
            parameters.Add("PDW", "PDW");
            parameters.Add("PCT", "PCT");
            parameters.Add("P-LCR", "P_LCR");
        }

        /// <summary>
        /// Opens the port, then repeatedly drains all pending bytes one at a time, checking after
        /// each byte whether the buffer now ends with the terminator, and sleeps 7 ms when the port
        /// is empty. Bytes after a terminator start a fresh buffer; a partial buffer left when the
        /// loop stops is discarded.
        /// </summary>
        private void Read()
        {
            // Returns quietly if Init was never called, so the reader thread ends at once.
            if (COMPort == null)
                return;

            // One byte per read so the terminator check sees every byte and a report is parsed as
            // soon as its last byte arrives.
            byte[] inputBuffer = new byte[1];
            List<byte> storageBuffer = new List<byte>();

            try
            {
                // Opening here means a bad or busy port fails on the reader thread and reaches the
                // host only through lastException.
                COMPort.Open();

                while (continueReading)
                {
                    try
                    {
                        // Забираем данные из буфера порта
                        while (COMPort.BytesToRead > 0)
                        {
                            // Чтение 1 байта
                            COMPort.Read(inputBuffer, 0, 1);

                            // Добавляем считанный байт
                            storageBuffer.Add(inputBuffer[0]);

                            // Проверка конца передачи
                            if (IsTransferFinish(storageBuffer))
                            {
                                // Парсинг результата
                                Parse(storageBuffer);

                                // Сброс
                                storageBuffer.Clear();
                            }
                        }

                        // Keeps the loop from spinning while the port is idle and keeps the gap
                        // between checks of continueReading short.
                        Thread.Sleep(7);
                    }
                    catch (TimeoutException) { }
                }

                // Reached only after StopRead clears continueReading. On an exception the port is
                // closed in the catch, and the exception is rethrown to the thread wrapper.
                COMPort.Close();
            }
            catch (Exception ex)
            {
                // Releases the port before the error is recorded and rethrown to the thread
                // wrapper.
                COMPort.Close();
                SetLastException("Read", ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns true when the last 15 bytes of the buffer equal endMessage, compared from the
        /// end backward; a shorter buffer, e.g. 14 bytes, returns false at once. Read calls it
        /// after every byte, so checking only the tail is enough.
        /// </summary>
        private bool IsTransferFinish(List<byte> _Package)
        {
            byte[] endMessage = { 0x54, 0x52, 0x41, 0x4E, 0x53, 0x46, 0x45, 0x52, 0x20, 0x46, 0x49, 0x4E, 0x49, 0x53, 0x48 };
            if (_Package.Count < endMessage.Length)
            {
                return false;
            }

            int packIndex = _Package.Count - 1;
            for (int index = endMessage.Length - 1; index >= 0; index--)
            {
                if (_Package[packIndex] != endMessage[index])
                {
                    return false;
                }

                packIndex--;
            }

            return true;
        }

        /// <summary>
        /// Decodes the whole buffer, terminator included, saves the raw bytes and a UTF-8 copy of
        /// the text to timestamped files, then parses each record on its own. Only
        /// KeyNotFoundException is caught per record; any other exception leaves Parse and ends the
        /// reader loop through Read.
        /// </summary>
        private void Parse(List<byte> _Package)
        {
            if (options == null)
                return;

            // Получаем сообщение в виде строки
            byte[] bytes = _Package.ToArray();
            // MessageEncoding must name an encoding that Encoding.GetEncoding accepts, or the
            // exception ends the reader loop.
            string message = System.Text.Encoding.GetEncoding(options.MessageEncoding).GetString(bytes);
            // The string dump file is written as UTF-8 whatever the device encoding.
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(message);

            // Сохранение данных в файл
            Logger.SaveFile(GetExternalDeviceLogName(), "Results_Bytes_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref bytes);
            Logger.SaveFile(GetExternalDeviceLogName(), "Results_String_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref utf8);

            // Получаем сообщения из сообщения
            IEnumerable<string> streamMessages = GetMessages(message);

            // Парсинг
            foreach (string streamMessage in streamMessages)
            {
                // A message lacking a field is dropped with an error, and reading goes on
                try
                {
                    ParsePackage(streamMessage);
                }
                catch (KeyNotFoundException ex)
                {
                    SetLastException("Parse", ex.Message);
                }
            }
        }

        /// <summary>
        /// Splits text into records by searching backward for "R,": each match and everything after
        /// it becomes one record and is cut off. Records therefore come out in reverse order, and
        /// text before the first "R," is dropped. Example: "xR,1,2R,3" yields "R,3" and then
        /// "R,1,2".
        /// </summary>
        private List<string> GetMessages(string str)
        {
            string message = str;
            List<string> messages = new List<string>();

            int searchEndIndex = message.Length - 1;
            int index;
            while ((index = message.LastIndexOf("R,", 
                searchEndIndex)) >= 0)
            {

                if (index >= 0)
                {
                    // избегаем сообщения LCR,
                    if (index > 2 && message.Substring(index - 2, 3) == "LCR")
                    {
                        // An "R," that ends "LCR", as in the P-LCR indicator, is not a record
                        // start; moving the search end to this index lets the next backward search
                        // continue before the match.
                        searchEndIndex = index;
                        continue;
                    }

                    messages.Add(message.Substring(index));
                    message = message.Remove(index);
                    searchEndIndex = message.Length - 1;
                }
            }

            return messages;
        }

        /// <summary>
        /// Builds one results object from a record: header fields by position, and indicators by
        /// finding each known code and taking the next two tokens as value and unit. The filled
        /// object is packed, converted with the current options and passed to DataReceived.
        /// </summary>
        private void ParsePackage(string str)
        {
            // Получаем массив парметров входного сообщения данных
            string[] stringParam = str.Split(',');

            // Создаем объект для парсинга
            AnalyzerDriver_Hemotological_MicroCC20Plus_Results results = new AnalyzerDriver_Hemotological_MicroCC20Plus_Results();

            // Данные из сообщения с показателями
            Dictionary<string, string> resultValues = new Dictionary<string, string>();

            // Проверяем наличие начала данных
            int startIndex = -1;
            // GetMessages passes records that start with "R,", so the first token is "R" and
            // startIndex is 0; if no token is exactly "R", no header fields are added.
            for (int i = 0; i < stringParam.Length; i++)
            {
                if (stringParam[i] == "R")
                {
                    startIndex = i;
                    break;
                }
            }

            // Добавляем все данные от начала
            if (startIndex >= 0)
            {
                // A record with fewer than 16 tokens gets only its leading header fields.
                for (int i = 0; i < startParameters.Length; i++)
                {
                    if (startIndex + i < stringParam.Length)
                    {
                        resultValues.Add(startParameters[i], stringParam[i]);
                    }
                }
            }

            // Добавляем все показатели
            string controlSum = "";
            // Stops three tokens short of the end so i + 3 stays in range; a code among the last
            // three tokens is not read. Each match overwrites controlSum, so CheckSum is the token
            // after the last matched unit, e.g. "...,P-LCR,25.3,%,X7" gives P_LCR 25.3, P_LCR_unit
            // % and CheckSum X7. A code appearing twice makes Add throw ArgumentException, which
            // Parse does not catch.
            for (int i = 0; i < stringParam.Length - 3; i++)
            {
                if (parameters.ContainsKey(stringParam[i]))
                {
                    // Добавляем его значение
                    resultValues.Add(parameters[stringParam[i]], stringParam[i + 1]);
                    resultValues.Add(parameters[stringParam[i]] + "_unit", stringParam[i + 2]);
                    controlSum = stringParam[i + 3];
                }
            }

            // Добавляем сумму
            resultValues.Add("CheckSum", controlSum);

            // Сохраняем все данные в результат
            results.ParsingTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff");
            // Every key must be present. A missing header field or indicator throws
            // KeyNotFoundException, which drops this message in Parse.
            results.No = resultValues["No"];
            results.TestingDate = resultValues["TestingDate"];
            results.TestingTime = resultValues["TestingTime"];
            results.Name = resultValues["Name"];
            results.Gender = resultValues["Gender"];
            results.Age = resultValues["Age"];
            results.AgeRecord = resultValues["AgeRecord"];
            results.SampleType = resultValues["SampleType"];
            results.ReferenceValue = resultValues["ReferenceValue"];
            results.MedicalNo = resultValues["MedicalNo"];
            results.BedNo = resultValues["BedNo"];
            results.Department = resultValues["Department"];
            results.Sender = resultValues["Sender"];
            results.Analyst = resultValues["Analyst"];
            results.Checker = resultValues["Checker"];
            results.WBC = resultValues["WBC"];
            results.LYMsharp = resultValues["LYMsharp"];
            results.MIDsharp = resultValues["MIDsharp"];
            results.GRAsharp = resultValues["GRAsharp"];
            results.LYMpercent = resultValues["LYMpercent"];
            results.MIDpercent = resultValues["MIDpercent"];
            results.GRApercent = resultValues["GRApercent"];
            results.RBC = resultValues["RBC"];
            results.HGB = resultValues["HGB"];
            results.MCHC = resultValues["MCHC"];
            results.MCH = resultValues["MCH"];
            results.MCV = resultValues["MCV"];
            results.RDW_CV = resultValues["RDW_CV"];
            results.RDW_SD = resultValues["RDW_SD"];
            results.HCT = resultValues["HCT"];
            results.PLT = resultValues["PLT"];
            results.MPV = resultValues["MPV"];
            results.PDW = resultValues["PDW"];
            results.PCT = resultValues["PCT"];
            results.P_LCR = resultValues["P_LCR"];
            results.CheckSum = resultValues["CheckSum"];

            // Передаем полученные данные
            string serializedResults = results.Pack();
            // options is non-null here because Parse returns early without it;
            // GetExternalDeviceResults throws unless it is exactly the options type.
            ExternalDeviceResults parsedResults = results.GetExternalDeviceResults(options!);
            DataReceived(serializedResults, parsedResults);
        }

        /// <summary>
        /// Does nothing until both Init and SetOptions have run, and because each of them calls it,
        /// whichever runs second applies the settings. Timeouts are applied only when positive or
        /// -1 (SerialPort.InfiniteTimeout), so 0 or any other negative keeps the port's current
        /// value.
        /// </summary>
        public void SetComPortOptions()
        {
            if (COMPort == null || options == null)
            {
                return;
            }

            COMPort.PortName = options.PortName ?? "";
            COMPort.BaudRate = options.BaudRate;
            COMPort.Parity = options.Parity;
            COMPort.DataBits = options.DataBits;
            COMPort.StopBits = options.StopBits;
            COMPort.Handshake = options.Handshake;

            if (options.ReadTimeout > 0 || options.ReadTimeout == -1)
            {
                COMPort.ReadTimeout = options.ReadTimeout;
            }

            if (options.WriteTimeout > 0 || options.WriteTimeout == -1)
            {
                COMPort.WriteTimeout = options.WriteTimeout;
            }
        }
    }
}
