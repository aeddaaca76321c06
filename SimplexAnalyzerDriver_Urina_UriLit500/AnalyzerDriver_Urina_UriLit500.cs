/*
 * Drives a urine analyzer connected by serial port. It keeps the options and device identity,
 * opens a ComPortListener on StartRead, and turns each received byte block into result records
 * that are raised through DataReceivedEvent. The calls are expected in this order: SetOptions,
 * which fixes the id and name used in the log name and the port settings; Init, which creates the
 * listener and wires its two events; then StartRead and later StopRead. Incoming bytes go from
 * ComPortListener_OnMessageReceived through frame splitting and per-line label matching into an
 * AnalyzerDriver_Urina_UriLit500_Results, which is packed to XML and mapped with the current
 * options to ExternalDeviceResults before DataReceived forwards both. Failures are reported by
 * return value, with the reason kept in lastException and usually written to the log.
 */
using static SimplexAnalyzerDriver_Common.AnalyzerDriver_Base;
using SimplexAnalyzerDriver_Urina_URiSCAN_PRO;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Text;
using SimplexAnalyzersCommon;
using SimplexAnalyzerDriver_Common;

namespace SimplexAnalyzerDriver_Urina_UriLit500
{
    /// <summary>
    /// Methods that return bool report failure by returning false instead of throwing, and the
    /// reason is then available from GetLastException.
    /// </summary>
    public class AnalyzerDriver_Urina_UriLit500 : AnalyzerDriver_Base
    {
        #region Variables

        /// <summary>
        /// Created by Init; StartRead and StopRead fail while it is null. It is given the log name
        /// string at construction, so an id or name set by a later SetOptions call does not reach
        /// it.
        /// </summary>
        private ComPortListener comPortListener;

        /// <summary>
        /// Starts as a placeholder, so GetLastException never returns null; every later assignment
        /// in this class also stores a non-null exception.
        /// </summary>
        private Exception lastException = new Exception("Неизвестная ошибка");

        /// <summary>
        /// Null until SetOptions unpacks a valid options block; StartRead, GetOptions and
        /// IsNeedStartImmediatelly each check for that.
        /// </summary>
        private AnalyzerDriver_Urina_UriLit500_Options options;

        /// <summary>
        /// Together with externalDeviceName this forms the log name; for example, name "X" and id 7
        /// give "X_7".
        /// </summary>
        private int externalDeviceId;

        private string externalDeviceName = string.Empty;

        /// <summary>
        /// Set only after the listener starts successfully and cleared at the top of StopRead;
        /// GetState reads nothing else.
        /// </summary>
        private bool isStarted;

        #endregion Variables

        #region Events

        /// <summary>
        /// Raised from DataReceived once per parsed frame, with the packed XML text and the mapped
        /// results.
        /// </summary>
        public event DataReceivedDelegate DataReceivedEvent;

        public event OrderContainerRequestDelegate OrderContainerRequestEvent;

        public event AllOrderContainersRequestDelegate AllOrderContainersRequestEvent;

        #endregion Events

        #region Public Methods

        /// <summary>
        /// Stores a new exception that carries only the message, so the original exception type and
        /// stack trace are not kept; the log line also names the calling method.
        /// </summary>
        private void SetLastException(string _FunctionName, string _ErrorMessage)
        {
            Logger.SaveMessage(LogMessageType.Error, _FunctionName + ": " + _ErrorMessage, GetExternalDeviceLogName());
            this.lastException = new Exception(_ErrorMessage);
        }

        /// <summary>
        /// The event fires before the log write, so handlers run even if the log call throws;
        /// _ParsedResults must be non-null for the log message to be built.
        /// </summary>
        public void DataReceived(string _SerializedResult, ExternalDeviceResults _ParsedResults)
        {
            DataReceivedEvent?.Invoke(_SerializedResult, _ParsedResults);

            Logger.SaveMessage(LogMessageType.Information, $"Получены результаты '{_ParsedResults.Identifier}' - '{_ParsedResults.Text}'", GetExternalDeviceLogName());
        }

        /// <summary>
        /// Before SetOptions has run, this yields "_0", because the name starts empty and the id
        /// starts at zero.
        /// </summary>
        public string GetExternalDeviceLogName() => $"{externalDeviceName}_{externalDeviceId}";

        public ExternalDeviceType GetExternalDeviceType() => ExternalDeviceType.Urina_UriLit500;

        public Exception GetLastException() => this.lastException;

        /// <summary>
        /// Depends only on the isStarted flag that StartRead and StopRead maintain.
        /// </summary>
        public AnalyzerState GetState()
        {
            if (!isStarted)
                return AnalyzerState.Stopped;

            return AnalyzerState.Started;
        }

        /// <summary>
        /// Each call builds a new listener named with the current log name and subscribes both
        /// handlers; it does not open the port, which is left to StartRead.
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
            catch (Exception exc)
            {
                SetLastException(nameof(Init), exc.Message);
                return false;
            }
        }

        /// <summary>
        /// No feature is enabled: every value falls to the default branch and returns false.
        /// </summary>
        public bool IsAllowFeature(AnalyzerDriverFeature _Feature)
        {
            switch (_Feature)
            {
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reports false while no options are set, so callers see false until SetOptions succeeds.
        /// </summary>
        public bool IsNeedStartImmediatelly()
        {
            if (options == null)
                return false;

            return options.NeedStartImmediatelly;
        }

        public bool OrderContainerRequest(string _OrderContainerNumber, out OrderContainerInfo _OrderContainerInfo, out string _ErrorMessage)
        {
            _OrderContainerInfo = new OrderContainerInfo();
            _ErrorMessage = "Метод не реализован";

            return false;
        }

        public bool AllOrderContainersRequest (out List<OrderContainerInfo> _OrderContainersInfo, out string _ErrorMessage)
        {
            _OrderContainersInfo = new List<OrderContainerInfo>();
            _ErrorMessage = "Метод не реализован";

            return false;
        }

        /// <summary>
        /// Accepts no feature; it always returns false with a null output and records the reason.
        /// </summary>
        public bool RunFeature(AnalyzerDriverFeature _Feature, object _ObjectIn, out object _ObjectOut)
        {
            _ObjectOut = null;
            SetLastException(nameof(RunFeature), "Функция не поддерживается");
            return false;
        }

        /// <summary>
        /// On failure the caught exception is stored as is and not logged, unlike the other methods
        /// here; the output stays an empty string.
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
            catch (Exception exc)
            {
                this.lastException = exc;
                return false;
            }
        }

        /// <summary>
        /// The device id and name are assigned before the options are parsed, so they change even
        /// when the options text is rejected; the previous options object is kept in that case.
        /// Unpack returns null rather than throwing on bad XML, which is why the result is checked
        /// for null.
        /// </summary>
        public bool SetOptions(int _ExternalDeviceId, string _ExternalDeviceName, string _OptionsBase64)
        {
            try
            {
                this.externalDeviceId = _ExternalDeviceId;
                this.externalDeviceName = Helpers.GetPathNameFromExternalDeviceName(_ExternalDeviceName);

                AnalyzerDriver_Urina_UriLit500_Options newOptions = (AnalyzerDriver_Urina_UriLit500_Options)new AnalyzerDriver_Urina_UriLit500_Options().Unpack(_OptionsBase64);

                if (newOptions == null)
                {
                    SetLastException(nameof(SetOptions), "Настройки модуля не распознаны");
                    return false;
                }

                options = newOptions;

                return true;
            }
            catch (Exception exc)
            {
                SetLastException(nameof(SetOptions), exc.Message);
                return false;
            }
        }

        /// <summary>
        /// Requires both Init and a successful SetOptions. A null port name is passed as an empty
        /// string. If the listener refuses to start, its own LastException is rethrown, so its
        /// message ends up in lastException and in the log.
        /// </summary>
        public bool StartRead()
        {
            try
            {
                if (comPortListener == null || options == null)
                    throw new Exception("Настройки модуля не инициализированы");

                if (!comPortListener.Start(options.PortName ?? string.Empty, options.BaudRate, options.Parity, options.DataBits, options.StopBits))
                    throw comPortListener.LastException;

                this.isStarted = true;

                Logger.SaveMessage(LogMessageType.Information, "Модуль запущен", GetExternalDeviceLogName());

                return true;
            }
            catch (Exception exc)
            {
                SetLastException(nameof(StartRead), exc.Message);
                return false;
            }
        }

        /// <summary>
        /// Calling this before Init still clears the started flag, but it returns false.
        /// </summary>
        public bool StopRead()
        {
            try
            {
                // The state is cleared first, so GetState reports Stopped even when stopping
                // fails.
                this.isStarted = false;

                if (comPortListener == null)
                    throw new Exception("Настройки модуля не инициализированы");

                comPortListener.Stop();

                Logger.SaveMessage(LogMessageType.Information, "Модуль остановлен", GetExternalDeviceLogName());

                return true;
            }
            catch (Exception exc)
            {
                SetLastException(nameof(StopRead), exc.Message);
                return false;
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Errors reported by the listener are only logged and stored; the started state is left
        /// unchanged.
        /// </summary>
        private void ComPortListener_OnException(Exception _Exception)
        {
            SetLastException(nameof(ComPortListener_OnException), _Exception.Message);
        }

        /// <summary>
        /// Handles one byte block from the listener, which may hold several result frames. The
        /// bytes are first saved raw under a name built from the current time to the millisecond.
        /// They are then decoded as ASCII, so any byte above 127 becomes '?'. Each frame is parsed
        /// line by line into its own results object and raised separately.
        /// </summary>
        private void ComPortListener_OnMessageReceived(byte[] _Message)
        {
            char etx = (char)0x03;
            char stx = (char)0x02;
            char cr = (char)0x0d;
            char lf = (char)0x0a;

            string fileName = "Results_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt";
            Logger.SaveFile(GetExternalDeviceLogName(), fileName, ref _Message);
            

            string allLines = System.Text.Encoding.ASCII.GetString(_Message);
            // Splitting on ETX leaves STX at the start of each frame; for example,
            // "\x02A\x03\x02B\x03" gives "\x02A", "\x02B" and an empty last piece. Empty pieces,
            // pieces not led by STX, and pieces containing "error" are skipped below.
            List<string> resultsList = new List<string>(allLines.Split(etx));

            foreach (string singleResult in resultsList)
            {
                if (string.IsNullOrEmpty(singleResult))
                    continue;

                if (singleResult[0] != stx)
                    continue;

                // The check is case-sensitive, so only the lowercase word excludes a frame.
                if (singleResult.Contains("error"))
                    continue;

                RegexOptions regexOptions = RegexOptions.None;
                // Collapsing runs of two or more spaces into one leaves a single gap between
                // columns for the later split on single spaces; any empty parts that remain are
                // removed below.
                Regex regex = new Regex("[ ]{2,}", regexOptions);
                string formattedResult = regex.Replace(singleResult, " ");

                // CRLF is first turned into CR so that both CRLF and a bare CR end a line, and no
                // LF is left attached to the next line's first token.
                string[] rowLines = formattedResult.Replace(Char.ToString(cr) + Char.ToString(lf), Char.ToString(cr)).Split(cr);

                AnalyzerDriver_Urina_UriLit500_Results results = new AnalyzerDriver_Urina_UriLit500_Results();
                // Barcode starts as an empty string rather than null, so a frame without an ID
                // line still produces an empty, not null, barcode.
                results.Barcode = "";

                foreach (string l in rowLines) 
                {
                    string line = l;
                    // These rewrites turn "ID:0012" and "NO.0012" into separate label and value
                    // tokens; for "ID:" this also keeps that colon out of the time-line test
                    // below.
                    if (line.Contains("ID:"))
                    {
                        line = line.Replace("ID:", "ID ");
                    }
                    if (line.Contains("NO."))
                    {
                        line = line.Replace("NO.", "NO ");
                    }
                    // Units and asterisks are removed so that the value is the last token: "GLU
                    // 5.5 mmol/L" becomes "GLU 5.5 " and yields "5.5". The replacements match
                    // plain substrings anywhere in the line, not only in units.
                    if (line.Contains("CELL/uL"))
                    {
                        line = line.Replace("CELL/uL", "");
                    }
                    if (line.Contains("mmol/L"))
                    {
                        line = line.Replace("mmol/L", "");
                    }
                    if (line.Contains("umol/L"))
                    {
                        line = line.Replace("umol/L", "");
                    }
                    if (line.Contains("g/L"))
                    {
                        line = line.Replace("g/L", "");
                    }
                    if (line.Contains("*"))
                    {
                        line = line.Replace("*", "");
                    }

                    //1:27 33:33 data -- # 1:27 33:33 data
                    if (line.Contains(":"))
                    {
                        // A line with two or more colons is taken as a time line and marked with a
                        // leading "# ". For example "12:30:45" becomes "# 12:30:45", which makes "#"
                        // the first token and the time the second.
                        if (line.IndexOf(':') != line.LastIndexOf(':'))
                            line = "# " + line;
                    }

                    List<string> lineParts = new List<string>(line.Split(' '));

                    // Walks backwards so that removing an entry does not shift indexes still to be
                    // visited; Remove deletes the first equal item, which for empty strings comes
                    // to the same thing.
                    for (int i = lineParts.Count - 1; i >= 0; i--)
                    {
                        if (String.IsNullOrEmpty(lineParts[i]))
                            lineParts.Remove(lineParts[i]);
                    }

                    // A line that was blank, or held only removed text, is skipped.
                    if (lineParts.Count == 0)
                        continue;

                    // An error on a single line, such as a missing second token, is logged, and
                    // the rest of the frame is still parsed.
                    try
                    {
                        string testType = lineParts[0];
                        if (!string.IsNullOrEmpty(testType))
                            testType = testType.Replace("*", "");

                        // The first token picks the field. Test labels take the last token through
                        // GetValueFromString, so any middle columns are ignored; a label with no
                        // value sets its field to null.
                        switch (testType)
                        {
                            // Time lines are appended to Date, so a NO line, which overwrites
                            // Date, must come before them. For example, NO giving "D" and then "#
                            // 12:30:45" yields "D 12:30:45"; with no NO line, Date starts with a
                            // space.
                            case "#":
                                results.Date = results.Date + " " + lineParts[1].Replace(" ", "");
                                break;
                            // Leading zeros are stripped, but one character is always kept:
                            // "000123" becomes "123" and "000" becomes "0".
                            case "ID":
                                string resBarcodeStr = lineParts[1];
                                while (resBarcodeStr[0] == '0' && resBarcodeStr.Length > 1)
                                {
                                    resBarcodeStr = resBarcodeStr.Substring(1);
                                }

                                results.Barcode = resBarcodeStr;
                                break;
                            // Besides the number, the third token becomes Date and replaces
                            // anything set earlier; for example, "NO 0012 D" gives ProbeNo "12"
                            // and Date "D".
                            case "NO":
                                string resProbeNoStr = lineParts[1];
                                while (resProbeNoStr[0] == '0' && resProbeNoStr.Length > 1)
                                {
                                    resProbeNoStr = resProbeNoStr.Substring(1);
                                }

                                results.ProbeNo = resProbeNoStr;
                                results.Date = lineParts[2];
                                break;
                            case "LEU":
                                results.LEU = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "KET":
                                results.KET = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "NIT":
                                results.NIT = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "URO":
                                results.URO = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "BIL":
                                results.BIL = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "PRO":
                                results.PRO = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "GLU":
                                results.GLU = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "SG":
                                results.SG = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "BLD":
                                results.BLD = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "pH":
                                results.pH = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "VitC":
                                results.VitC = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "CR":
                                results.CR = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "MA":
                                results.MA = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "Ca":
                                results.Ca = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "ACR":
                            case "ACR (MA/CR)":
                            case "MA/CR":
                                results.ACR = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            // The Color and Clarity labels keep their colon, because a single
                            // colon does not trigger the time-line prefix.
                            case "Color:":
                                results.Color = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                            case "Clarity:":
                                results.Clarity = GetValueFromString(lineParts.Count > 1 ? lineParts[lineParts.Count - 1] : null);
                                break;
                        }

                        if (lineParts.Count == 1 && !String.IsNullOrEmpty(results.Date))
                        {
                            string timeLine = lineParts[0];
                            int colonCount = 0;
                            for(int i = 0; i < timeLine.Length; i++)
                            {
                                if (timeLine[i] == ':')
                                    colonCount++;
                            }

                            if (colonCount == 2)
                            {
                                timeLine = timeLine.Replace(" ", "");
                                results.Date = results.Date + " " + timeLine; 
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.SaveMessage(LogMessageType.Error, exc.Message, GetExternalDeviceLogName());
                    }
                }

                // Built after all lines are read; if neither field was set, it becomes " - ".
                results.ProbeNo_Date = results.ProbeNo + " - " + results.Date;

                string serializedResults = results.Pack();
                // Mapping uses the options that are current when the message arrives and requires
                // them to be set to this driver's own options type, or it throws.
                ExternalDeviceResults parsedResults = results.GetExternalDeviceResults(options);
                

                // Each frame is delivered on its own, so one block of bytes can fire the event
                // several times.
                DataReceived(serializedResults, parsedResults);
            }
        }

        #endregion Private Methods

        //Helpful Methods
        private string GetValueFromString(string _String)
        {
            // Returns null for null or empty input. If a ')' appears before the last character,
            // only the text after the first ')' is kept: "(2+)70" becomes "70", while "(+)" stays
            // whole.
            if (string.IsNullOrEmpty(_String))
                return null;

            string returnString = _String;
            if (returnString.Contains(")") && returnString.IndexOf(')') < returnString.Length - 1)
                returnString = returnString.Substring(returnString.IndexOf(')') + 1);

            return returnString;
        }

    }
}
