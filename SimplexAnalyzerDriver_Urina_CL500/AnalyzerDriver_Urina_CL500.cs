/*
 * Turns serial-port data from the CL500 urine analyzer into result records and raises them to the
 * host through DataReceivedEvent. The call order is SetOptions, then Init, then StartRead.
 * SetOptions stores the device id and name, which Init uses to name the listener's log, and
 * StartRead needs both the listener and the options. Each received buffer is split into
 * ETX-terminated frames. Each frame is split into CR-separated lines, and each line is matched by
 * its first token into an AnalyzerDriver_Urina_CL500_Results object. That object is packed to XML,
 * mapped through the options, and passed to DataReceived. Errors are logged, kept in
 * lastException, and reported as false return values instead of being thrown.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using SimplexAnalyzersCommon;
using SimplexAnalyzerDriver_Common;
using System.Text.RegularExpressions;
using System.Text;
using System;
using System.Collections.Generic;

namespace SimplexAnalyzerDriver_Urina_CL500
{
    public class AnalyzerDriver_Urina_CL500 : AnalyzerDriver_Base
    {
        /// <summary>
        /// Created by Init; a null value means Init has not run, and StartRead and StopRead fail
        /// with an error message.
        /// </summary>
        private ComPortListener comPortListener;
        /// <summary>
        /// GetLastException returns this generic placeholder until SetLastException or GetOptions
        /// replaces it.
        /// </summary>
        Exception lastException = new Exception("Неизвестная ошибка");
        private AnalyzerDriver_Urina_CL500_Options options;
        /// <summary>
        /// This and externalDeviceName are set by SetOptions and only form the log name "name_id",
        /// e.g. "CL500_3".
        /// </summary>
        int externalDeviceId = 0;
        string externalDeviceName = string.Empty;
        /// <summary>
        /// Only GetState reads this flag; it tracks the last StartRead/StopRead result, not the
        /// port itself.
        /// </summary>
        bool isStarted = false;

        public event DataReceivedDelegate DataReceivedEvent;
        public event OrderContainerRequestDelegate OrderContainerRequestEvent;
        public event AllOrderContainersRequestDelegate AllOrderContainersRequestEvent;

        /// <summary>
        /// Logs the error under the device log name and then replaces lastException, so
        /// GetLastException returns only the most recent failure.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, _FunctionName + ": " + _ErrorMessage, GetExternalDeviceLogName());
            lastException = new Exception(_ErrorMessage);
        }

        /// <summary>
        /// The event is raised before logging, so the log entry reflects results that have already
        /// been handed to any subscriber.
        /// </summary>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            if (DataReceivedEvent != null)
            {
                DataReceivedEvent(_SerializedResult, _ParsedResults);
            }
            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            return false;
        }

        /// <summary>
        /// No feature is supported, so every call records a "not supported" error and returns no
        /// output object.
        /// </summary>
        public bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            _ObjectOut = null;
            SetLastException(nameof(RunFeature), "Функция не поддерживается");
            return false;
        }

        public bool StartRead()
        {
            try
            {
                // Both Init and SetOptions must have succeeded before the port can be opened.
                if (comPortListener == null || options == null) throw new Exception("Настройки модуля не инициализированы");
                
                // The flag is raised before the port opens, and the catch clears it again if Start
                // fails or throws.
                isStarted = true;
                
                // A null PortName becomes an empty string, and a refused start rethrows the
                // listener's own exception so that its message reaches lastException.
                if(!comPortListener.Start(options.PortName??"", options.BaudRate, options.Parity, options.DataBits, options.StopBits)) 
                    throw comPortListener.LastException;

                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception ex)
            {
                isStarted = false;
                SetLastException(nameof(StartRead), ex.Message);
                return false;
            }
        }

        public bool StopRead()
        {
            try
            {
                // The flag is cleared first, so GetState reports Stopped even when there is no
                // listener to stop.
                isStarted = false;
                if (comPortListener == null) throw new Exception("Настройки модуля не инициализированы");
                comPortListener.Stop();
                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());
                return true;
            }
            catch (Exception ex)
            {
                SetLastException(nameof(StopRead), ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Errors raised asynchronously by the listener only update lastException and the log; the
        /// driver's state is not changed.
        /// </summary>
        private void ComPortListener_OnException(Exception _Exception)
        {
            SetLastException(nameof(ComPortListener_OnException), _Exception.Message);
        }

        /// <summary>
        /// Frame delimiters: each analyzer record starts with STX and ends with ETX, and lines
        /// inside it end with CR or CR LF.
        /// </summary>
        const char ETX = (char)3;
        const char STX = (char)2;
        const char CR = (char)13;
        const char LF = (char)10;

        /// <summary>
        /// Called by the listener for each received buffer, which may hold several ETX-terminated
        /// records. Each record produces exactly one result object and one DataReceived call, even
        /// when none of its lines matched.
        /// </summary>
        private void ComPortListener_OnMessageReceived(byte[] _Message)
        {
            // Each raw buffer is also written to its own timestamped file in the device log folder
            // before parsing.
            Logger.SaveFile(GetExternalDeviceLogName(), "Results_" + System.DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref _Message);

            foreach (string _messageString in new List<string>(Encoding.ASCII.GetString(_Message).Split(new[] { ETX }, StringSplitOptions.None)))
            {
                if (_messageString == null || _messageString == "") continue;
                // Text after the last ETX and chunks that do not start with STX are ignored.
                if (_messageString[0] != STX) continue;
                // Any record whose text contains "error" is dropped entirely.
                if (_messageString.Contains("error")) continue;

                RegexOptions regexOptions = new RegexOptions();
                // Runs of two or more spaces are collapsed into one, so that column-aligned output
                // splits into compact tokens.
                Regex regex = new Regex("[ ]{2,}", regexOptions);
                string _messageStringNEW = regex.Replace(_messageString, " ");

                // CR LF is first reduced to CR, so a single split on CR handles both line-ending
                // styles without leaving a stray LF on each line.
                string[] results = _messageStringNEW.Replace(CR.ToString() + LF.ToString(), CR.ToString()).Split(new[] { CR }, StringSplitOptions.None);

                AnalyzerDriver_Urina_CL500_Results sampleResults = new AnalyzerDriver_Urina_CL500_Results();

                foreach (string result in results)
                {
                    string _result = result;

                    // "NO.0012" is rewritten as "NO 0012", so the sample number becomes a separate
                    // token after the "NO" key.
                    if (_result.Contains("NO.")) _result = _result.Replace("NO.", "NO ");
                    // Unit suffixes are removed so that only the bare value token remains. For
                    // example, "GLU +1 5.5mmol/L" becomes "GLU +1 5.5". The units are supplied
                    // again by the options' GetRateMeasure.
                    if (_result.Contains("CELL/uL")) _result = _result.Replace("CELL/uL", "");
                    if (_result.Contains("Cell/uL")) _result = _result.Replace("Cell/uL", "");
                    if (_result.Contains("mmol/L")) _result = _result.Replace("mmol/L", "");
                    if (_result.Contains("umol/L")) _result = _result.Replace("umol/L", "");
                    if (_result.Contains("g/L")) _result = _result.Replace("g/L", "");

                    List<string> _grid = new List<string>(_result.Split(new[] { ' ' }, StringSplitOptions.None));

                    // Walks backwards so that removing items does not shift indices that have not
                    // yet been visited.
                    for (int i = _grid.Count - 1; i >= 0; i--)
                    {
                        if (string.IsNullOrEmpty(_grid[i])) _grid.Remove(_grid[i]);
                    }

                    // Blank lines have no tokens and are skipped.
                    if (_grid.Count == 0) continue;

                    // An index or character access on a short line throws; the catch logs it and
                    // parsing continues with the next line of the same record.
                    try
                    {
                        string _key = _grid[0];

                        // Asterisks, which the analyzer uses as markers, are stripped so that for
                        // example "*PRO" matches the "PRO" case.
                        if (!string.IsNullOrEmpty(_key)) _key = _key.Replace("*", "");

                        switch (_key)
                        {
                            // The date is taken from the third token. A line with fewer than three
                            // tokens throws and is logged by the catch.
                            case "#":
                                string _dateTime = _grid[2].Replace(" ", "");
                                sampleResults.Date = _dateTime;
                                break;

                            // "=" signs are removed from the second token, and the loop strips
                            // leading zeros but keeps one character, e.g. "=000" gives "0" and
                            // "0042" gives "42".
                            case "ID":
                                string _id = _grid[1].Replace("=", "");
                                while (_id[0] == '0' && _id.Length > 1) _id = _id.Substring(1);
                                sampleResults.ID = _id;
                                break;

                            // Both the ID and the date come from this single line, e.g. "NO 0012
                            // X" sets ID "12" and Date "X". A later "ID" or "#" line overwrites
                            // them.
                            case "NO":
                                string _no = _grid[1];
                                while (_no[0] == '0' && _no.Length > 1) _no = _no.Substring(1);
                                sampleResults.ID = _no;
                                sampleResults.Date = _grid[2];
                                break;

                            // Every analyte case takes the last token of the line as the value, so
                            // flags in the middle such as "+1" are ignored. A key with no value
                            // gives null.
                            case "pH":
                                sampleResults.pH = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "NIT":
                                sampleResults.NIT = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "GLU":
                                sampleResults.GLU = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "PRO":
                                sampleResults.PRO = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "BLD":
                                sampleResults.BLD = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "KET":
                                sampleResults.KET = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            // Both spellings of the urobilinogen key fill the same field.
                            case "UBG":
                            case "URO":
                                sampleResults.UBG_URO = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "BIL":
                                sampleResults.BIL = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "SG":
                                sampleResults.SG = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            // LEU and WBC fill each other when the other is still empty. Whichever
                            // line comes first fills both fields, and a later line updates only
                            // its own field.
                            case "LEU":
                                sampleResults.LEU = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                if (string.IsNullOrEmpty(sampleResults.LEU) == false && string.IsNullOrEmpty(sampleResults.WBC)) sampleResults.WBC = sampleResults.LEU;
                                break;

                            case "Vc":
                                sampleResults.Vc = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "ALB":
                                sampleResults.ALB = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "WBC":
                                sampleResults.WBC = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                if (string.IsNullOrEmpty(sampleResults.WBC) == false && string.IsNullOrEmpty(sampleResults.LEU)) sampleResults.LEU = sampleResults.WBC;
                                break;

                            // These keys keep the trailing colon from the analyzer's text, so
                            // "Color:" matches but "Color" does not.
                            case "Color:":
                                sampleResults.Color = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;

                            case "Clarity:":
                                sampleResults.Clarity = GetValueFromString(_grid.Count > 1 ? _grid[_grid.Count - 1] : null);
                                break;


                            // A line with a single token that contains exactly two colons, such as
                            // "10:15:30", is treated as a time and appended to a date that is
                            // already set, giving "<date> 10:15:30". Before any date line it is
                            // ignored.
                            default:
                                if (_grid.Count == 1 && string.IsNullOrEmpty(sampleResults.Date) == false)
                                {
                                    string _timePrefix = _grid[0];
                                    int _colonCnt = 0;
                                    for (int i = 0; i < _timePrefix.Length; i++)
                                    {
                                        if (_timePrefix[i] == ':') _colonCnt++;
                                    }
                                    if (_colonCnt == 2)
                                    {
                                        _timePrefix = _timePrefix.Replace(" ", "");
                                        sampleResults.Date += " " + _timePrefix;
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
                // Combined key used as a possible identifier, e.g. "12 - X". Missing parts leave
                // empty text on either side of the dash.
                sampleResults.ID_Date = $"{sampleResults.ID} - {sampleResults.Date}";
                string _serializedResult = sampleResults.Pack();
                // Uses the current options. If SetOptions has not succeeded, options is null and
                // the mapping fails.
                ExternalDeviceResults _parsedResults = sampleResults.GetExternalDeviceResults(options);
                DataReceived(_serializedResult, _parsedResults);
            }
        }

        /// <summary>
        /// Returns null for null or empty input. If the text has a ')' that is not the last
        /// character, it returns the part after the first ')': "(+1)5.5" gives "5.5", while "(+1)"
        /// is returned unchanged.
        /// </summary>
        private string GetValueFromString(string _String)
        {
            if (string.IsNullOrEmpty(_String)) return null;
            string value = _String;
            if (value.Contains(")") && value.IndexOf(')') < value.Length - 1)
                value = value.Substring(value.IndexOf(')') + 1);
            return value;
        }

        public AnalyzerState GetState()
        {
            if (!isStarted) return AnalyzerState.Stopped;
            return AnalyzerState.Started;
        }

        /// <summary>
        /// Used as the logger's folder or category name. It is "_0" alone until SetOptions supplies
        /// a name and id.
        /// </summary>
        public string GetExternalDeviceLogName()
        {
            return externalDeviceName + "_" + externalDeviceId.ToString();
        }

        /// <summary>
        /// Returns the current options as serialized XML. On failure it sets lastException
        /// directly, without writing to the log.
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

        /// <summary>
        /// The id and name are stored before unpacking, so they change even when the options text
        /// is rejected.
        /// </summary>
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                externalDeviceId = _ExternalDeviceId;
                externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName); 

                AnalyzerDriver_Urina_CL500_Options newOptions = (AnalyzerDriver_Urina_CL500_Options)new AnalyzerDriver_Urina_CL500_Options().Unpack(_OptionsBase64);

                // Unpack returns null for malformed XML instead of throwing, so a bad options
                // string returns false without touching lastException, and the previous options
                // stay in effect.
                if (newOptions == null) return false;

                options = newOptions;

                return true;
            }
            catch (Exception ex)
            {
                SetLastException(nameof(SetOptions), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates a new listener on each call and wires its handlers. Because the log name is
        /// fixed at construction, SetOptions should run first.
        /// </summary>
        public bool Init()
        {
            try
            {
                comPortListener = new ComPortListener(GetExternalDeviceLogName());
                comPortListener.OnException += ComPortListener_OnException;
                comPortListener.OnMessageReceived += ComPortListener_OnMessageReceived;
                return true;
            }
            catch (Exception ex)
            {
                SetLastException(nameof(Init), ex.Message);
                return false;
            }
        }

        public ExternalDeviceType GetExternalDeviceType()
        {
            return ExternalDeviceType.Urina_CL500;
        }

        /// <summary>
        /// Order lookup is not available for this device; both request methods return false with a
        /// "not implemented" message.
        /// </summary>
        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            _OrderContainerInfo = new OrderContainerInfo();
            _ErrorMessage = "Метод не реализован";
            return false;
        }

        public Exception GetLastException()
        {
            return lastException;
        }

        /// <summary>
        /// Without loaded options the host is told not to start the driver automatically.
        /// </summary>
        public bool IsNeedStartImmediatelly()
        {
            if (options == null)
                return false;
            return options.NeedStartImmediatelly;
        }

        public bool AllOrderContainersRequest(out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";
            return false;
        }
    }
}
