/*
 * Receives raw serial bytes from a ComPortListener and splits them into STX…ETX framed reports. It
 * parses each report's text lines into an AnalyzerDriver_Urina_URiSCAN_PRO_Results object, then
 * raises DataReceivedEvent with that object's XML and the mapped ExternalDeviceResults. SetOptions
 * stores the device id, name and settings, and Init creates the listener and subscribes to its
 * events. StartRead throws unless both have run, and it then passes the stored port settings to
 * the listener's Start. Most methods catch their own errors, log them under the device log name,
 * keep them for GetLastException and return false. isStarted records whether StartRead succeeded
 * since the last StopRead, and GetState reports it.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using SimplexAnalyzerDriver_Common;
using System;
using System.Collections.Generic;
using SimplexAnalyzersCommon;
using System.Text;
using System.Text.RegularExpressions;

namespace SimplexAnalyzerDriver_Urina_URiSCAN_PRO
{
    public class AnalyzerDriver_Urina_URiSCAN_PRO : AnalyzerDriver_Base
    {
        /// <summary>
        /// Created by Init and null until then, which makes StartRead and StopRead fail with an
        /// exception message.
        /// </summary>
        ComPortListener comPortListener;
        AnalyzerDriver_Urina_URiSCAN_PRO_Options options;
        /// <summary>
        /// Starts as a generic error so GetLastException never returns null. SetLastException or
        /// GetOptions replaces it after a failure.
        /// </summary>
        Exception lastException = new Exception("Неизвестная ошибка");

        /// <summary>
        /// Together with externalDeviceName this forms the log name. Until SetOptions runs they are
        /// 0 and empty, which gives "_0".
        /// </summary>
        int externalDeviceId;
        string externalDeviceName = string.Empty;

        bool isStarted = false;

        public event DataReceivedDelegate? DataReceivedEvent;
        public event OrderContainerRequestDelegate? OrderContainerRequestEvent;
        public event AllOrderContainersRequestDelegate? AllOrderContainersRequestEvent;

        /// <summary>
        /// Logs the error with the calling method's name but stores a new exception holding only
        /// the message, so the original exception type and stack trace are not kept.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, $"{_FunctionName}: {_ErrorMessage}", GetExternalDeviceLogName());
            this.lastException = new Exception(_ErrorMessage);
        }

        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the null check and the call cannot cause a NullReferenceException.
            var ev = DataReceivedEvent;
            if (ev != null)
            {
                ev(_SerializedResult, _ParsedResults);
            }

            // This log line runs after the handlers return, so an exception from a handler skips
            // it and propagates to the caller.
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        /// <summary>
        /// The stored name comes from Helpers.GetPathNameFromExternalDeviceName in SetOptions. A
        /// stored name Lab with id 7 gives "Lab_7".
        /// </summary>
        public string GetExternalDeviceLogName()
        {
            return $"{this.externalDeviceName}_{this.externalDeviceId}";
        }

        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Urina_URiSCAN_PRO;
        }

        public Exception GetLastException()
        {
            return this.lastException;
        }

        public AnalyzerState GetState()
        {
            if (!isStarted)
                return AnalyzerState.Stopped;
            else
                return AnalyzerState.Started;
        }

        public bool Init()
        {
            try
            {
                // The listener receives the log name as it is at this moment, so its value depends
                // on whether SetOptions has already run.
                this.comPortListener = new ComPortListener(this.GetExternalDeviceLogName());
                this.comPortListener.OnException += ComPortListener_OnException;
                this.comPortListener.OnMessageReceived += ComPortListener_OnMessageReceived;
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("Init", ex.Message);
                return false;
            }
        }

        public bool IsAllowFeature(SimplexAnalyzersCommon.AnalyzerDriverFeature _Feature)
        {
            return false;
        }

        /// <summary>
        /// Returns false until SetOptions has stored settings.
        /// </summary>
        public bool IsNeedStartImmediatelly()
        {
            if (this.options == null)
                return false;

            return this.options.NeedStartImmediatelly;
        }

        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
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

        public bool RunFeature(SimplexAnalyzersCommon.AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            _ObjectOut = null;
            SetLastException("RunFeature", "Функция не поддерживается");
            return false;
        }

        public bool GetOptions(out string _OptionsBase64)
        {
            _OptionsBase64 = string.Empty;

            try
            {
                if (this.options == null)
                    throw new Exception("Модуль не инициализирован");

                // Pack produces the XML text that SetOptions accepts back through Unpack.
                _OptionsBase64 = this.options.Pack();
                return true;
            }
            catch (Exception ex)
            {
                // Stores the exception itself without logging it, unlike SetLastException.
                this.lastException = ex;
                return false;
            }
        }

        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                // The id and name are stored before the payload is parsed, so they change even
                // when the settings are rejected.
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);

                AnalyzerDriver_Urina_URiSCAN_PRO_Options? newOptions = (AnalyzerDriver_Urina_URiSCAN_PRO_Options?)new AnalyzerDriver_Urina_URiSCAN_PRO_Options().Unpack(_OptionsBase64);
                // Unpack swallows its own errors and returns null, so a bad payload ends here with
                // false and the cause in lastException.
                if (newOptions == null)
                {
                    SetLastException("SetOptions", "Настройки модуля не распознаны");
                    return false;
                }
                this.options = newOptions;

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
                if (this.comPortListener == null)
                    throw new Exception("Настройки модуля не инициализированы");

                if (this.options == null)
                    throw new Exception("Настройки модуля не инициализированы");

                // A missing PortName is passed as an empty string. If Start returns false, the
                // listener's own LastException is rethrown so its message ends up in
                // lastException.
                if (!this.comPortListener.Start(this.options.PortName ?? "", this.options.BaudRate, this.options.Parity, this.options.DataBits, this.options.StopBits))
                    throw comPortListener.LastException;

                // Set only after Start returned true, so GetState reports Started only after a
                // successful start.
                this.isStarted = true;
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
                // The driver is marked stopped before any check, so GetState reports Stopped even
                // when stopping fails.
                this.isStarted = false;

                if (this.comPortListener == null)
                    throw new Exception("Настройки модуля не инициализированы");

                this.comPortListener.Stop();
                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception ex)
            {
                SetLastException("StopRead", ex.Message);
                return false;
            }
        }

        private void ComPortListener_OnException(Exception _Exception)
        {
            SetLastException("ComPortListener_OnException", _Exception.Message);
        }

        /// <summary>
        /// Handles one buffer from the listener: saves it to a file, splits it into reports and
        /// calls DataReceived once for each accepted report.
        /// </summary>
        private void ComPortListener_OnMessageReceived(byte[] _Message)
        {
            char etx = (char)0x03;
            char stx = (char)0x02;
            char cr = '\r';
            char lf = '\n';

            // The raw bytes are saved before any parsing. The millisecond timestamp keeps file
            // names distinct for buffers that arrive within the same second.
            Logger.SaveFile(GetExternalDeviceLogName(), $"Results_{DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff")}.txt", ref _Message);

            // Splitting on ETX leaves each report as STX plus its body. The empty piece after a
            // final ETX is dropped by the emptiness check below.
            List<string> messages = new List<string>(Encoding.ASCII.GetString(_Message).Split(etx));
            foreach (string message in messages)
            {
                // Chunks without a leading STX, or containing the lowercase text "error", are
                // dropped without logging.
                if ((!string.IsNullOrEmpty(message)) && (message[0] == stx) && (!message.Contains("error")))
                {
                    RegexOptions options = RegexOptions.None;
                    // Collapsing runs of two or more spaces into one lets the later split on a
                    // single space produce tokens without empty gaps between columns.
                    Regex regex = new Regex("[ ]{2,}", options);
                    string formattedMessage = regex.Replace(message, " ");

                    AnalyzerDriver_Urina_URiSCAN_PRO_Results results = new AnalyzerDriver_Urina_URiSCAN_PRO_Results();
                    // CRLF is reduced to CR first, so CRLF and bare CR line endings split the same
                    // way. A bare LF is not a separator.
                    string[] lines = formattedMessage.Replace(new string(cr, 1) + new string(lf, 1), cr.ToString()).Split(cr);
                    foreach (string _line in lines)
                    {
                        string line = _line;
                        // Removes sign markers of one or two plus or minus characters that are
                        // followed by whitespace. For example, "KET - 0.5" becomes "KET 0.5",
                        // while a hyphen inside a token with no space after it stays.
                        line = System.Text.RegularExpressions.Regex.Replace(line, @"\s*[+\-]{1,2}\s+"," ");
                        // The rewrites below turn labels such as "Date :" into a bare first token
                        // and strip unit text, so the value becomes the last token. For example,
                        // "GLU 5.5 mmol/L" ends up as the fields GLU and 5.5.
                        if (line.Contains("Date :")) line = line.Replace("Date :", "Date ");
                        if (line.Contains("ID_NO:")) line = line.Replace("ID_NO:", "ID_NO ");
                        if (line.Contains("Ward :")) line = line.Replace("Ward :", "Ward ");
                        if (line.Contains("Name :")) line = line.Replace("Name :", "Name ");
                        if (line.Contains("p.H")) line = line.Replace("p.H", "pH ");
                        if (line.Contains("S.G")) line = line.Replace("S.G", "SG ");
                        if (line.Contains("RBC/uL")) line = line.Replace("RBC/uL", "");
                        if (line.Contains("mg/dL")) line = line.Replace("mg/dL", "");
                        if (line.Contains("CELL/uL")) line = line.Replace("CELL/uL", "");
                        if (line.Contains("mmol/L")) line = line.Replace("mmol/L", "");
                        if (line.Contains("umol/L")) line = line.Replace("umol/L", "");
                        if (line.Contains("g/L")) line = line.Replace("g/L", "");
                        if (line.Contains("*")) line = line.Replace("*", "");
                        if (line.Contains("LT.")) line = line.Replace("LT.", "");

                        List<string> fields = new List<string>(line.Split(' '));
                        // Walking backwards keeps the indexes valid while empty tokens from
                        // leading or trailing spaces are removed.
                        for (int i = fields.Count - 1; i >= 0; i--)
                            if (string.IsNullOrEmpty(fields[i])) fields.Remove(fields[i]);
                        // Blank lines produce no fields and are skipped.
                        if (fields.Count == 0)
                            continue;

                        // An exception on one line is logged and loses only that line; the rest of
                        // the report still parses.
                        try
                        {
                            string?CurrentField = fields[0];
                            if (!string.IsNullOrEmpty(CurrentField)) CurrentField = CurrentField.Replace("*", "");

                            switch (CurrentField)
                            {
                                // Date joins the next two tokens with a space, or takes the single
                                // token if only one follows. For example, the fields Date, A, B
                                // give "A B".
                                case "Date": results.Date = GetValueFromString(fields.Count > 2 ? fields[1] + " " + fields[2] : (fields.Count > 1 ? fields[1] : null)); break;
                                // Label-and-value lines keep only the last token, so any tokens
                                // between the label and the value are ignored.
                                case "ID_NO": results.ID_NO = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "Ward": results.Ward = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                // Name keeps every token after the label, rejoined with single
                                // spaces.
                                case "Name": results.Name = GetValueFromString(fields.Count > 1 ? string.Join(" ", fields.Skip(1)) : null); break;
                                case "LEU": results.LEU = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "KET": results.KET = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "NIT": results.NIT = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "URO": results.URO = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "BIL": results.BIL = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "PRO": results.PRO = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "GLU": results.GLU = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "SG": results.SG = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "BLD": results.BLD = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "pH": results.pH = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "VTC": results.VTC = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "COL": results.COL = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                case "CLA": results.CLA = GetValueFromString(fields.Count > 1 ? fields[fields.Count - 1] : null); break;
                                default:
                                    // A lone token with exactly two colons, such as "10:15:30", is
                                    // read as a time and appended to an already parsed Date. Any
                                    // other unrecognised line is ignored.
                                    if (fields.Count == 1 && !string.IsNullOrEmpty(results.Date))
                                    {
                                        string timeText = fields[0];
                                        int colonCount = 0;
                                        for (int j = 0; j < timeText.Length; j++)
                                        {
                                            if (timeText[j] == ':')
                                                colonCount++;
                                        }
                                        if (colonCount == 2)
                                        {
                                            timeText = timeText.Replace(" ", "");
                                            results.Date += " " + timeText;
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.SaveMessage(LogMessageType.Error, ex.Message, GetExternalDeviceLogName());
                        }
                    }

                    // Each accepted report is raised even if none of its lines matched, in which
                    // case every result field stays null.
                    string serializedResult = results.Pack();
                    ExternalDeviceResults parsedResult = results.GetExternalDeviceResults(this.options);
                    DataReceived(serializedResult, parsedResult);
                }
            }
        }

        /// <summary>
        /// Strips a parenthesised prefix by returning the text after the first ')' when something
        /// follows it. "(1)70" gives "70", "(70)" is returned unchanged, and null or empty input
        /// gives null.
        /// </summary>
        private string? GetValueFromString(string? _String)
        {
            if (string.IsNullOrEmpty(_String))
                return null;

            string result = _String;
            if (result.Contains(")") && result.IndexOf(')') < (result.Length - 1))
                result = result.Substring(result.IndexOf(')') + 1);

            return result;
        }
    }
}
