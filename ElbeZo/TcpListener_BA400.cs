/*
 * Acts as the host side of an HL7 exchange with an analyzer over TCP. Framed messages arrive from
 * TcpListenerManager and are unframed and converted to XML with HL7Convert. Each is classified by
 * its MSH.9 type or, failing that, by the result tests it carries, and any framed reply is queued
 * back through the same manager. Result messages are mapped test by test into an
 * AnalyzerDriver_Biochemical_BA400_Results, raised through OnResultReceived and then acknowledged.
 * A sample query is answered at once and its barcode is queued; a one-shot timer later builds an
 * order message per barcode from OnOrderContainerRequest, reusing header values saved from the
 * query in ack_Info_Default. Sends are paced by ackReceivedDate, and reply IDs come from a static
 * counter shared by every instance.
 */
using HL7Converter;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace ElbeZo
{
    /// <summary>
    /// Owns one TcpListenerManager and wires its message and error events to the parsing and reply
    /// logic here. Start must be called before any traffic flows, and SetOptions restarts a running
    /// listener so that new settings take effect.
    /// </summary>
    class TcpListener_BA400
    {
        // Основные константы для формирования сообщения хоста (LIS)
        private const Byte STX = 0x02;
        /// <summary>
        /// The constants below are byte values used to build and recognise frames; only VT, FS and
        /// CR take part in the framing code in this class.
        /// </summary>
        private const Byte ACK = 0x06;
        private const Byte ETX = 0x03;
        private const Byte ETB = 23; // конец промежуточного блока. Такой блок будет последним в промежуточной передаче сообщения
        private const Byte CR = 0x0D;
        private const Byte LF = 0x0A;
        /// <summary>
        /// VT opens every frame, and FS followed by CR closes it. ParseMessage strips this
        /// MLLP-style wrapper from incoming data, and every message builder adds it to outgoing
        /// data.
        /// </summary>
        private const Byte VT = 0x0B;
        private const Byte FS = 0x1C;
        private const Byte EOT = 0x04;

        #region Параметры

        /// <summary>
        /// True from the moment Start begins until Stop runs or Start fails. Start and SetOptions
        /// read it to decide whether a running listener must be stopped first.
        /// </summary>
        public bool IsStarted
        {
            get { return isStarted; }
            private set
            {
                isStarted = value;
            }
        }

        /// <summary>
        /// Holds the last reported error. Assigning a value raises OnException only when its
        /// message text differs from the stored one, so the same failure repeated does not raise
        /// the event again.
        /// </summary>
        public Exception LastException
        {
            get { return lastException; }
            set
            {
                // The comparison is on Message text only. Two different exception types that carry
                // equal text count as a repeat and raise no event.
                if (lastException == null || lastException.Message != value.Message)
                {
                    OnException(value);
                }
                lastException = value;
            }
        }

        public delegate void OnExceptionDelegate(Exception _Exception);

        /// <summary>
        /// Raised by the LastException setter and by the catch block in ParseMessage. The
        /// constructor subscribes an empty handler, so direct invocation finds a non-null delegate.
        /// </summary>
        public event OnExceptionDelegate OnException;

        public delegate void OnResultReceivedDelegate(AnalyzerDriver_Biochemical_BA400_Results _Results);

        /// <summary>
        /// Raised from ParseMessage once at least one known test was read. It fires before the
        /// caller queues the ACK for that message.
        /// </summary>
        public event OnResultReceivedDelegate OnResultReceived;

        public delegate void OnExchangeMessageReceivedDelegate(byte[] _Message);

        /// <summary>
        /// Raised with the raw received bytes at the start of every ParseMessage call, before any
        /// framing check, so it also fires for short or unparseable data.
        /// </summary>
        public event OnExchangeMessageReceivedDelegate OnExchangeMessageReceived;

        /// <summary>
        /// The only shown event without a constructor subscription. GenerateSampleQueryResponse
        /// checks it for null and falls back to a no-data order message when nobody handles it.
        /// </summary>
        public event AnalyzerDriver_Base.OrderContainerRequestDelegate OnOrderContainerRequest;
        #endregion

        #region Переменные
        /// <summary>
        /// Used as the folder or prefix argument for every Logger.SaveFile call, so all diagnostic
        /// files of one driver instance are grouped under this name.
        /// </summary>
        private string moduleName = string.Empty;
        /// <summary>
        /// Backing field for IsStarted. Stop writes this field directly rather than the property.
        /// </summary>
        private bool isStarted;

        // Режим отладки (флаг сохранения полнедуплексного диалога между компьютером и анализатором)
        private bool saveAllMessages = true;

        // Очередь пробирок, для которых запрошена информация по заказанным исследованиям
        private ConcurrentQueue<string> sampleBarcodeQueryList = new ConcurrentQueue<string>();
        /// <summary>
        /// Header values (date, control and processing IDs, version, encoding, types) copied from
        /// the most recent sample query. GenerateSampleQueryResponse later fills the order message
        /// header from it, on the timer thread. It is filled in GenerateMessageACK before the
        /// barcode is enqueued, so any queued barcode finds it populated.
        /// </summary>
        private ACK_Info ack_Info_Default = new ACK_Info();
        /// <summary>
        /// One-shot timer. TcpListener_BA400_OnMessageReceived rearms it 2 s ahead on each sample
        /// query, and its tick drains sampleBarcodeQueryList.
        /// </summary>
        private System.Threading.Timer timerNeedSendSamplesOrders;
        /// <summary>
        /// Time of the last incoming acknowledgement. It is written on the receive path and read by
        /// SendSampleOrderList, which waits for it to move past each send time. It starts at
        /// DateTime.MinValue, so no earlier acknowledgement can satisfy the first wait.
        /// </summary>
        private DateTime ackReceivedDate = DateTime.MinValue;
        /// <summary>
        /// Handles the socket work. This class hands it outgoing frames through AddMessageToQueue
        /// and receives whole incoming messages through OnMessageReceived.
        /// </summary>
        private TcpListenerManager tcpListenerManager = new TcpListenerManager();

        /// <summary>
        /// Starts as a non-null placeholder. The first LastException assignment with a different
        /// message therefore raises OnException.
        /// </summary>
        private Exception lastException = new Exception("Неизвестная ошибка");
        #endregion

        /// <summary>
        /// Supplies the endpoint (IpAddress, Port) passed to the manager and the DeviceRatesCodes
        /// table. That table maps analyzer test codes to result fields when reading results, and
        /// maps RateIds to device codes when building orders.
        /// </summary>
        private AnalyzerDriver_Biochemical_BA400_Options options;

        #region Конструктор
        /// <summary>
        /// Only wires events and creates the timer. Nothing listens until Start is called.
        /// </summary>
        public TcpListener_BA400(AnalyzerDriver_Biochemical_BA400_Options _Options, string _ModuleName)
        {
            options = _Options;
            // These three empty handlers keep each event non-null, so ParseMessage and the
            // LastException setter can invoke them without a null check.
            OnException += TcpListener_BA400_OnException;
            OnResultReceived += TcpListener_BA400_OnResultReceived;
            OnExchangeMessageReceived += TcpListener_BA400_OnExchangeMessageReceived;

            moduleName = _ModuleName;

            // Errors from the socket layer go straight to a log file and do not pass through
            // LastException or OnException.
            tcpListenerManager.OnException += TcpListenerManager_OnException;
            tcpListenerManager.OnMessageReceived += TcpListenerManager_OnMessageReceived;

            // The one-argument Timer constructor leaves the timer disarmed. It first fires only
            // after Change is called for a sample query.
            timerNeedSendSamplesOrders = new System.Threading.Timer(TimerNeedSendSamplesOrders_Tick);
        }

        /// <summary>
        /// Writes the exception text as UTF-8 to an Error_ file. The millisecond timestamp in the
        /// name keeps errors raised within the same second in separate files.
        /// </summary>
        private void TcpListenerManager_OnException(Exception _Exception)
        {
            byte[] buf = System.Text.Encoding.UTF8.GetBytes(_Exception.Message);
            Logger.SaveFile(moduleName, "Error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref buf);
        }

        void TcpListener_BA400_OnExchangeMessageReceived(byte[] _Message)
        {
        }

        void TcpListener_BA400_OnResultReceived(AnalyzerDriver_Biochemical_BA400_Results _Results)
        {
        }

        void TcpListener_BA400_OnException(Exception _Exception)
        {
        }

        /// <summary>
        /// Изменение параметров
        /// </summary>
        /// <param name="_Options"></param>
        public void SetOptions(AnalyzerDriver_Biochemical_BA400_Options _Options)
        {
            // A running listener is stopped before the options are swapped, so the manager never
            // runs with half-applied settings. Start then rebinds with the new IpAddress and Port.
            // Stop sleeps 5 s, so this call blocks at least that long when the listener was
            // running.
            if (IsStarted)
            {
                Stop();
                options = _Options;
                Start();
            }
            else
            {
                options = _Options;
            }
        }

        /// <summary>
        /// Запуск сервера
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            // Returns false instead of throwing when opening the socket fails. The failure is
            // reported through LastException, which raises OnException unless the message repeats.
            try
            {
                // Restarting a running listener goes through Stop, which adds its 5 s pause before
                // the new bind.
                if (IsStarted)
                    Stop();

                // Set before the manager starts, so a failing start is reverted to false in the
                // catch block.
                IsStarted = true;

                // Options must be pushed to the manager before its Start, because the manager
                // binds with whatever was set last.
                tcpListenerManager.SetOptions(options.IpAddress, options.Port, moduleName);
                tcpListenerManager.Start();
                return true;
            }
            catch (Exception ee)
            {
                IsStarted = false;
                // The socket error is wrapped with a prefix. Repeated identical bind failures
                // raise OnException only once, through the LastException setter.
                LastException = new Exception("Ошибка открытия сокета: " + ee.Message);
                return false;
            }
        }

        /// <summary>
        /// Остановка сервера
        /// </summary>
        public void Stop()
        {
            // The flag is cleared before the manager stops, even if that stop then throws.
            isStarted = false;

            try
            {
                // Any exception from stopping the manager is swallowed, so Stop always reaches the
                // pause and returns normally.
                if (tcpListenerManager != null)
                {
                    tcpListenerManager.Stop();
                }
            }
            catch (Exception)
            {
            }
            // Every Stop blocks the calling thread for 5 s, including the Stop inside Start and
            // SetOptions.
            Thread.Sleep(5000);
        }

        #endregion

        #region Работа с TCP
        #region 3. Această parte decodează mesajele primite

        /// <summary>
        /// Entry point for each incoming message. It parses and classifies the message, queues any
        /// immediate reply, and records sample queries and acknowledgements for the order sending
        /// done by the timer.
        /// </summary>
        void TcpListenerManager_OnMessageReceived(Byte[] _Message)
        {
            ACK_Info ack_Info;

            // The bool returned by ParseMessage is not used here. Everything after this depends
            // only on ack_Info.MessageType, so a message that threw after its type was set is
            // still answered.
            ParseMessage(ref _Message, out ack_Info);
            if (ack_Info.MessageType != MessageType.Unknown)
            {
                // Tipul de mesaj este cunoscut
                List<Byte[]> allMessageBytes;
                // For Ack the list comes back empty and nothing is sent. For Unknown, or when
                // building fails, false is returned and this block is skipped.
                if (GenerateMessageACK(ack_Info, out allMessageBytes) == true)
                {
                    // Conversie realuzată
                    for (int i = 0; i < allMessageBytes.Count; i++)
                    {
                        Byte[] toSendBuf = allMessageBytes[i];

                        // Only non-empty buffers are queued, so a null or zero-length entry in the
                        // list is dropped silently.
                        if (toSendBuf != null && toSendBuf.Length > 0)
                        {
                            // Trebuie formată rana MAI ÎNAINTE DE SOSIREA mesajului de confirmare de la LIS
                            tcpListenerManager.AddMessageToQueue(toSendBuf);
                        }
                    }
                }
            }

            // A sample query gets two replies. The RSP_K11 answer was queued above, and the order
            // message for the barcode follows from the timer.
            if (ack_Info.MessageType == MessageType.SampleQuery)
            {
                // The queue tolerates the receive thread and the timer thread working on it at
                // once. A barcode queried twice is queued twice and answered twice.
                sampleBarcodeQueryList.Enqueue(ack_Info.SampleID);
                // Each new query pushes the tick 2 s ahead. A burst of queries is therefore
                // drained together 2 s after the last one arrives.
                timerNeedSendSamplesOrders.Change(2000, Timeout.Infinite);
            }

            // Dacă intrăm aici, înseamnă că a venit un mesaj ACK
            if (ack_Info.MessageType == MessageType.Ack)
            {
                // Records the arrival time. SendSampleOrderList stops waiting once this is later
                // than the moment it queued a message.
                ackReceivedDate = DateTime.Now;
            }
        }

        /// <summary>
        /// Analiza sosirii mesajelor
        /// </summary>
        /// <param name="_Message"></param>
        /// <param name="_ACK_Info"></param>
        /// <returns></returns>
        private bool ParseMessage(ref byte[] _Message, out ACK_Info _ACK_Info)
        {
            // MessageType starts as Unknown. Every early return before classification leaves it
            // so, and the caller then sends nothing.
            _ACK_Info = new ACK_Info();

            // Получено сообщение
            OnExchangeMessageReceived(_Message);

            // Stays null for messages of 4 bytes or fewer, which are treated as Unknown below.
            string messageString = null;
            {
                #region Бинарная информация
                if (_Message.Length > 4)
                {
                    // streamEnd is an inclusive index of the last byte to keep.
                    int streamBegin = 0;
                    int streamEnd = _Message.Length - 1;

                    // Strips one leading VT if present. Data without it is taken from byte 0.
                    if (_Message[0] == VT)
                    {
                        streamBegin = 1;
                    }

                    // Only the trailing FS and final CR are removed, so the CR that ends the last
                    // segment stays in the text. For a 10-byte frame VT + 6 bytes + CR FS CR:
                    // streamBegin is 1 and streamEnd goes from 9 to 7, giving a 7-byte buffer that
                    // ends with that CR.
                    if (_Message[streamEnd] == CR && _Message[streamEnd - 1] == FS && _Message[streamEnd - 2] == CR)
                    {
                        streamEnd -= 2;
                    }

                    // Without the closing sequence the whole message from streamBegin to the last
                    // byte is decoded, including any trailing bytes.
                    byte[] buf = new byte[streamEnd - streamBegin + 1];
                    Array.Copy(_Message, streamBegin, buf, 0, buf.Length);
                    // Decoded as UTF-8 whatever MSH.18 declares.
                    messageString = Encoding.UTF8.GetString(buf);
                }
                #endregion
            }

            if (messageString == null)
            {
                _ACK_Info.MessageType = MessageType.Unknown;
                return false;
            }

            try
            {
                bool isNoData = false;

                // A conversion or XML load failure throws into the catch at the end. That catch
                // raises OnException and returns with MessageType still Unknown.
                string xmlString = HL7Convert.HL7_to_XML(messageString, "UTF-8");
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xmlString);

                // Выбор первого корневого элемента
                XmlElement rootElement = null;
                // Searches the whole document and takes the first HL7Message element. All later
                // field lookups that go through rootElement are limited to that element.
                XmlNodeList xmlRootElementList = xmlDocument.GetElementsByTagName("HL7Message");
                if (xmlRootElementList.Count > 0)
                {
                    rootElement = (XmlElement)xmlRootElementList[0];
                }

                // Если корневой элемент отсутствует, завершаем обработку
                if (rootElement == null)
                {
                    // Assigns the field, not LastException, so no OnException is raised. The
                    // message type stays Unknown and no reply is sent.
                    lastException = new Exception("Отсутствует корневой элемент");
                    return false;
                }

                // MSH.9.1 + MSH.9.2 + MSH.9.3 = тип сообщения
                _ACK_Info.MessageType_9_1 = GetXmlElementValue(rootElement, "MSH.9.1", false);
                _ACK_Info.MessageType_9_2 = GetXmlElementValue(rootElement, "MSH.9.2", false);
                _ACK_Info.MessageType_9_3 = GetXmlElementValue(rootElement, "MSH.9.3", false);

                // MSH.9.1 + MSH.9.2 + MSH.9.3 = ORL^O34^ORL_O34 = Сообщения подтверждения получения
                if (_ACK_Info.MessageType_9_1 == "ORL"
                    && _ACK_Info.MessageType_9_2 == "O34"
                    && _ACK_Info.MessageType_9_3 == "ORL_O34")
                {
                    _ACK_Info.MessageType = MessageType.Ack;
                    return true;
                }

                // MSH.9.1 + MSH.9.2 + MSH.9.3 = QBP^Q11^QBP_Q11 = Запрос заказов по образцу
                if (_ACK_Info.MessageType_9_1 == "QBP"
                    && _ACK_Info.MessageType_9_2 == "Q11"
                    && _ACK_Info.MessageType_9_3 == "QBP_Q11")
                {
                    // QPD.3 = SampleId
                    _ACK_Info.SampleID = GetXmlElementValue(rootElement, "QPD.3", false);
                    // A query without QPD.3 becomes OrdersQuery and is answered with a no-data
                    // order message. A query with a sample ID becomes SampleQuery and is answered
                    // immediately, then followed by the timer-driven order message.
                    if (String.IsNullOrEmpty(_ACK_Info.SampleID))
                    {
                        _ACK_Info.MessageType = MessageType.OrdersQuery;
                    }
                    else
                    {
                        _ACK_Info.MessageType = MessageType.SampleQuery;
                    }

                    // MSH.10 = ID сообщения
                    _ACK_Info.MessageControlID = GetXmlElementValue(rootElement, "MSH.10", false);

                    // MSH.11 = обработка ID
                    _ACK_Info.MessageProcessingID = GetXmlElementValue(rootElement, "MSH.11", false);

                    // MSH.12 = версия сообщения
                    _ACK_Info.Version = GetXmlElementValue(rootElement, "MSH.12", false);

                    // MSH.18 = кодировка
                    _ACK_Info.Encoding = GetXmlElementValue(rootElement, "MSH.18", false);

                    // MSH.7 = датаВремя сообщения
                    string dateTimeString = GetXmlElementValue(rootElement, "MSH.7", true);
                    if (!String.IsNullOrEmpty(dateTimeString))
                    {
                        // GetXmlElementValue with _IsDate = true turns "yyyyMMdd" and "yyyyMMddHHmmss"
                        // into these layouts; other HL7 forms are passed through unchanged. A
                        // timestamp in none of them makes ParseExact throw; the catch below then
                        // reports the exception and returns false.
                        _ACK_Info.Date = Helpers.ParseHl7Date(dateTimeString);
                    }

                    // Because MessageType and the header fields are set before the date is parsed,
                    // a failed date parse still leaves a classified SampleQuery or OrdersQuery.
                    // The caller answers it with Date left at its default.
                    return true;
                }

                // Any message that is neither an acknowledgement nor a query is read as a possible
                // result message. It becomes Results only if at least one OBX carries a recognised
                // test.
                AnalyzerDriver_Biochemical_BA400_Results result = new AnalyzerDriver_Biochemical_BA400_Results();

                // MSH.7 = датаВремя сообщения
                string _dateTimeString = GetXmlElementValue(rootElement, "MSH.7", true);
                // A date that ParseHl7Date cannot read throws into the catch. MessageType is still
                // Unknown at that point, so the message gets no ACK.
                if (!String.IsNullOrEmpty(_dateTimeString))
                {
                    _ACK_Info.Date = Helpers.ParseHl7Date(_dateTimeString);
                    result.DATETIME = _ACK_Info.Date;
                }

                // BARCODE and PATIENT start empty, so a missing or unparseable SPM.2 yields empty
                // strings rather than leftover values.
                result.BARCODE = "";

                // SPM.2 = штрих - код пробирки
                string barcode = GetXmlElementValue(rootElement, "SPM.2", false);
                // SPM.2 may hold a barcode followed by a space and more text. The search for the
                // space starts at index 1, so a space at index 0 does not count as the separator.
                if (!String.IsNullOrEmpty(barcode))
                {
                    // With a separator, only the part before it is kept, and only if it parses as
                    // an Int32. For "12345 AB" BARCODE is "12345". For "A12 X" or "12345678901 X"
                    // it stays empty, because a letter or a value above Int32 range fails
                    // TryParse.
                    if ((barcode.Length > 1) && (barcode.IndexOf(' ', 1) > 0))
                    {
                        string barcodeNumber = barcode.Substring(0, barcode.IndexOf(' ', 1));
                        int value;
                        if (Int32.TryParse(barcodeNumber, out value) == true)
                        {
                            result.BARCODE = barcodeNumber;
                        }
                    }
                    else
                    {
                        // Without a space after index 0, the whole SPM.2 text is the barcode and
                        // is not checked for being numeric.
                        result.BARCODE = barcode;
                    }
                }

                result.PATIENT = "";

                // PATIENT is the text after the first space from index 1, taken only when at least
                // two characters follow it. For "12345 AB" the space is at 5, the length 8 exceeds
                // 7, and PATIENT is "AB". For "12345 A" the length 7 does not exceed 7, so PATIENT
                // stays empty.
                if (!String.IsNullOrEmpty(barcode))
                {
                    if (barcode.Length > 1)
                    {
                        if (barcode.IndexOf(' ', 1) > 0)
                        {
                            if (barcode.Length > barcode.IndexOf(' ', 1) + 2)
                            {
                                result.PATIENT = barcode.Substring(barcode.IndexOf(' ', 1) + 1);
                            }
                        }
                    }
                }

                // Always formed, even when both parts are empty, which gives " - ".
                result.BARCODE_PATIENT = result.BARCODE + " - " + result.PATIENT;

                // Counts matched OBX segments, not distinct tests. Two OBX segments for the same
                // test add 2, and the later value overwrites the earlier one.
                int analyteCount = 0;
                // Takes every OBX element anywhere in the document, not only under rootElement.
                var allOrderChilds = xmlDocument.GetElementsByTagName("OBX");
                foreach (XmlNode child in allOrderChilds)
                {
                    XmlElement orderElement = (XmlElement)child;

                    // An OBX lacking either OBX.3.1 or OBX.5 is skipped without affecting the
                    // count. When several are present, the first of each is used.
                    XmlNodeList xmlElementList_OBX_3_1 = orderElement.GetElementsByTagName("OBX.3.1");
                    if (xmlElementList_OBX_3_1 != null && xmlElementList_OBX_3_1.Count > 0)
                    {
                        XmlNodeList xmlElementList_OBX5 = orderElement.GetElementsByTagName("OBX.5");
                        if (xmlElementList_OBX5 != null && xmlElementList_OBX5.Count > 0)
                        {
                            XmlElement xmlElement_OBX_3_1 = (XmlElement)xmlElementList_OBX_3_1[0];
                            XmlElement xmlElement_OBX_5 = (XmlElement)xmlElementList_OBX5[0];

                            // InnerText is taken verbatim, so the value is stored as received,
                            // including units or flags if the converter placed them in OBX.5.
                            string rateName = xmlElement_OBX_3_1.InnerText;
                            string rateValue = xmlElement_OBX_5.InnerText;

                            // Stays null when the test name is not in DeviceRatesCodes, leaving
                            // only the literal names below to match.
                            string deviceRateCode = null;
                            // The lookup matches on RateDeviceCode and returns the result field
                            // it is mapped to. Each branch below therefore matches either the
                            // analyzer's own test name or the configured result code.
                            var deviceRateCodeAssociation = options.DeviceRatesCodes.Find(x => x.RateDeviceCode == rateName);
                            if (deviceRateCodeAssociation != null)
                            {
                                deviceRateCode = deviceRateCodeAssociation.RateResultCode;
                            }

                            // The chain stops at the first branch that matches, and a test
                            // matching no branch is ignored. To add a test, add a branch with both
                            // its analyzer name and its result code, plus the matching result
                            // field.
                            if (rateName == "ALP-DEA" || deviceRateCode == "ALP_DEA")
                            {
                                analyteCount++;
                                result.ALP_DEA = rateValue;
                            }
                            else if (rateName == "ALT-GPT" || deviceRateCode == "ALT_GPT")
                            {
                                analyteCount++;
                                result.ALT_GPT = rateValue;
                            }
                            else if (rateName == "AMYLASE DIRECT" || deviceRateCode == "AMYLASE_D")
                            {
                                analyteCount++;
                                result.AMYLASE_D = rateValue;
                            }
                            else if (rateName == "AMYLASE PANCREAT" || deviceRateCode == "AMYLASE_P")
                            {
                                analyteCount++;
                                result.AMYLASE_P = rateValue;
                            }
                            else if (rateName == "ASO" || deviceRateCode == "ASO")
                            {
                                analyteCount++;
                                result.ASO = rateValue;
                            }
                            else if (rateName == "AST-GOT" || deviceRateCode == "AST_GOT")
                            {
                                analyteCount++;
                                result.AST_GOT = rateValue;
                            }
                            else if (rateName == "BILIRUBIN TOTAL" || deviceRateCode == "BILIRUBIN_T")
                            {
                                analyteCount++;
                                result.BILIRUBIN_T = rateValue;
                            }
                            else if (rateName == "CALCIUM ARSENAZO" || deviceRateCode == "CALCIUM_A")
                            {
                                analyteCount++;
                                result.CALCIUM_A = rateValue;
                            }
                            else if (rateName == "CHOL HDL DIRECT" || deviceRateCode == "CHOL_HDL_D")
                            {
                                analyteCount++;
                                result.CHOL_HDL_D = rateValue;
                            }
                            else if (rateName == "CHOL LDL DIRECT" || deviceRateCode == "CHOL_LDL_D")
                            {
                                analyteCount++;
                                result.CHOL_LDL_D = rateValue;
                            }
                            else if (rateName == "CHOLESTEROL" || deviceRateCode == "CHOLESTEROL")
                            {
                                analyteCount++;
                                result.CHOLESTEROL = rateValue;
                            }
                            else if (rateName == "CREATININE" || deviceRateCode == "CREATININE")
                            {
                                analyteCount++;
                                result.CREATININE = rateValue;
                            }
                            else if (rateName == "CRP" || deviceRateCode == "CRP")
                            {
                                analyteCount++;
                                result.CRP = rateValue;
                            }
                            else if (rateName == "GAMMA-GT" || deviceRateCode == "GAMMA_GT")
                            {
                                analyteCount++;
                                result.GAMMA_GT = rateValue;
                            }
                            else if (rateName == "GLUCOSE" || deviceRateCode == "GLUCOSE")
                            {
                                analyteCount++;
                                result.GLUCOSE = rateValue;
                            }
                            else if (rateName == "IRON FERROZINE" || deviceRateCode == "IRON_F")
                            {
                                analyteCount++;
                                result.IRON_F = rateValue;
                            }
                            else if (rateName == "MAGNESIUM" || deviceRateCode == "MAGNESIUM")
                            {
                                analyteCount++;
                                result.MAGNESIUM = rateValue;
                            }
                            else if (rateName == "PHOSPHORUS" || deviceRateCode == "PHOSPHORUS")
                            {
                                analyteCount++;
                                result.PHOSPHORUS = rateValue;
                            }
                            else if (rateName == "PROTEIN TOTAL" || deviceRateCode == "PROTEIN_T")
                            {
                                analyteCount++;
                                result.PROTEIN_T = rateValue;
                            }
                            else if (rateName == "RF" || deviceRateCode == "RF")
                            {
                                analyteCount++;
                                result.RF = rateValue;
                            }
                            else if (rateName == "TRIGLYCERIDES" || deviceRateCode == "TRIGLYCERIDES")
                            {
                                analyteCount++;
                                result.TRIGLYCERIDES = rateValue;
                            }
                            else if (rateName == "UREA-BUN-UV" || deviceRateCode == "UREA_BUN_UV")
                            {
                                analyteCount++;
                                result.UREA_BUN_UV = rateValue;
                            }
                            else if (rateName == "URIC ACID" || deviceRateCode == "URIC_ACID")
                            {
                                analyteCount++;
                                result.URIC_ACID = rateValue;
                            }
                        }
                    }
                }

                // A message with at least one recognised test becomes Results, which makes the
                // caller send an ACK and raises OnResultReceived below.
                if (analyteCount > 0)
                {
                    // Sunt rezultate
                    _ACK_Info.MessageType = MessageType.Results;
                }

                // With no recognised test the type stays Unknown, so no reply is sent and the
                // content is logged for inspection.
                if (analyteCount == 0)
                {
                    // изменяем на сообщение: У нас нет результатов анализа в пробирке
                    isNoData = true;
                }

                if (isNoData)
                {
                    // The logged bytes are the converted XML document, not the raw received frame;
                    // the first assignment is replaced at once.
                    byte[] message = _Message;
                    MemoryStream dataStream = new MemoryStream();
                    xmlDocument.Save(dataStream);
                    dataStream.Position = 0;
                    message = dataStream.ToArray();
                    // The file name has only second precision, so two unrecognised messages within
                    // one second share a name.
                    Logger.SaveFile(moduleName, "Message_unknown_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt", ref message);
                }

                // MSH.10 = ID сообщения
                XmlNodeList xmlElementList_MSH10 = xmlDocument.GetElementsByTagName("MSH.10");
                // The header fields are read from the first match anywhere in the document. A
                // field that is absent keeps its empty-string default, and those values go into
                // the ACK.
                if (xmlElementList_MSH10 != null && xmlElementList_MSH10.Count > 0)
                {
                    _ACK_Info.MessageControlID = xmlElementList_MSH10[0].InnerText;
                }

                // MSH.11 = обработка ID
                XmlNodeList xmlElementList_MSH11 = xmlDocument.GetElementsByTagName("MSH.11");
                if (xmlElementList_MSH11 != null && xmlElementList_MSH11.Count > 0)
                {
                    _ACK_Info.MessageProcessingID = xmlElementList_MSH11[0].InnerText;
                }

                // MSH.12 = версия сообщения
                XmlNodeList xmlElementList_MSH12 = xmlDocument.GetElementsByTagName("MSH.12");
                if (xmlElementList_MSH12 != null && xmlElementList_MSH12.Count > 0)
                {
                    _ACK_Info.Version = xmlElementList_MSH12[0].InnerText;
                }

                // MSH.18 = кодировка
                XmlNodeList xmlElementList_MSH18 = xmlDocument.GetElementsByTagName("MSH.18");
                if (xmlElementList_MSH18 != null && xmlElementList_MSH18.Count > 0)
                {
                    _ACK_Info.Encoding = xmlElementList_MSH18[0].InnerText;
                }

                // Copies the result timestamp back into the ACK info. When MSH.7 was present this
                // is the value just parsed from it.
                _ACK_Info.Date = result.DATETIME;

                // Raised inside the try. A handler that throws lands in the catch and returns
                // false, but MessageType stays Results, so the caller still sends the ACK.
                if (_ACK_Info.MessageType == MessageType.Results)
                {
                    OnResultReceived(result);
                }
            }
            catch (Exception ee)
            {
                // Raises the event directly rather than through LastException, so every parse
                // failure is reported, repeats included.
                OnException(ee);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the InnerText of the first descendant of _Element with the given tag, or an
        /// empty string when the tag is missing or empty, so callers never receive null.
        /// </summary>
        public string GetXmlElementValue(XmlElement _Element, string _Find, bool _IsDate)
        {
            string returnString = "";

            // выбор первого элемента с заданным именем
            XmlNodeList xmlElementList = _Element.GetElementsByTagName(_Find);
            // Empty text is treated like a missing element, so the result is "" in both cases.
            if (xmlElementList != null && xmlElementList.Count > 0 &&
                !String.IsNullOrEmpty(xmlElementList[0].InnerText))
            {
                returnString = xmlElementList[0].InnerText;
            }

            // Converts only exact 8-digit "yyyyMMdd" and 14-digit "yyyyMMddHHmmss" values. Any
            // other text, including times with fractional seconds or zone offsets, is returned
            // unchanged.
            if (_IsDate)
            {
                DateTime date;

                // преобразование формата для даты рождения "yyyyMMdd" = "dd.MM.yyyy"
                if (DateTime.TryParseExact(returnString, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out date))
                {
                    // After this conversion the text contains dots, so the 14-digit check below
                    // fails and the value is not converted twice.
                    returnString = date.ToString("dd.MM.yyyy");
                }

                // преобразование формата для datatime "yyyyMMddHHmmss" = "dd.MM.yyyy HH:mm:ss"
                if (DateTime.TryParseExact(returnString, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out date))
                {
                    // An 8-digit date never matches this exact 14-digit format, so each input
                    // takes at most one of the two conversions.
                    returnString = date.ToString("dd.MM.yyyy HH:mm:ss");
                }
            }

            return returnString;
        }

        /// <summary>
        /// Создать подтверждение
        /// </summary>
        /// <param name="_ack"></param>
        /// <param name="_MessageBytes"></param>
        /// <returns></returns>
        private bool GenerateMessageACK(ACK_Info _ack, out List<Byte[]> _MessageBytes)
        {
            // The list is created before the try, so callers always receive a non-null list even
            // when false is returned.
            _MessageBytes = new List<byte[]>();

            try
            {
                // An incoming acknowledgement needs no reply. True with an empty list means
                // nothing is sent.
                if (_ack.MessageType == MessageType.Ack)
                {
                    if (saveAllMessages)
                    {
                        byte[] message = Encoding.UTF8.GetBytes("Сообщение определено как подтверждение получения сообщения");
                        Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                    }
                    return true;
                }

                // Results are answered with an ACK^R22 accept (MSA.1 = AA) that echoes the
                // incoming control ID in MSA.2.
                if (_ack.MessageType == MessageType.Results)
                {
                    if (saveAllMessages)
                    {
                        byte[] message = Encoding.UTF8.GetBytes("Сообщение определено как результаты по образцу");
                        Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                    }

                    // Interlocked.Increment returns the new value, so subtracting 1 yields the
                    // value before the increment. With the initial 1 the first reply gets ID 1 and
                    // the next gets 2, and the counter is shared by all instances and threads.
                    int messageResponse_ID = Interlocked.Increment(ref MessageResponse_ID) - 1;

                    // confirmare pentru rezultat
                    var xmlDocument = XmlCreator.CreateXMLDocument();
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.4", "NorbeZa");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.5", "BA400");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.6", "Biosystems");
                    // Uses the timestamp of the received message, not the current time. When MSH.7
                    // was absent, Date keeps its default.
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", _ack.Date.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "ACK");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "R22");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.3", "ACK");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", messageResponse_ID.ToString());
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", _ack.MessageProcessingID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", _ack.Version);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.15", "ER");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.16", "NE");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", _ack.Encoding);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.21.1", "LAB-29");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.21.2", "IHE");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.1", "AA");
                    // MSA.2 links the reply to the analyzer's message by echoing its MSH.10.
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.2", _ack.MessageControlID);

                    // Преобразование XmlDocument в строку
                    MemoryStream dataStream = new MemoryStream();
                    // The XML is saved and read back as a string so that XML_to_HL7 can turn it
                    // into pipe-delimited text.
                    xmlDocument.Save(dataStream);
                    dataStream.Position = 0;
                    StreamReader dataStreamReader = new StreamReader(dataStream);
                    string outString = dataStreamReader.ReadToEnd();
                    dataStreamReader.Close();

                    string outputString = HL7Convert.XML_to_HL7(outString);
                    byte[] outBytes = Encoding.UTF8.GetBytes(outputString);

                    // The frame is the payload plus 4 bytes: VT in front, CR FS CR at the end. For
                    // 100 payload bytes the buffer is 104 bytes, with CR, FS and CR at indices
                    // 101, 102 and 103.
                    byte[] buffer = new byte[1 + outBytes.Length + 1 + 1 + 1];
                    buffer[0] = VT;
                    System.Array.Copy(outBytes, 0, buffer, 1, outBytes.Length);
                    buffer[buffer.Length - 3] = CR;
                    buffer[buffer.Length - 2] = FS;
                    buffer[buffer.Length - 1] = CR;

                    // Exactly one frame is returned for Results.
                    _MessageBytes.Add(buffer);
                    return true;
                }

                // A query without a sample ID is answered straight away with the no-data order
                // message built from this query's header values.
                if (_ack.MessageType == MessageType.OrdersQuery)
                {
                    if (saveAllMessages)
                    {
                        byte[] message = Encoding.UTF8.GetBytes("Сообщение определено как запрос данных по заказам");
                        Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                    }

                    // Формируем сообщение, как-будто по данному номеру контейнера, нет исследований
                    byte[] _message = GenerateMessageNoData(_ack);
                    // Single frame; the caller queues it as the only reply.
                    _MessageBytes.Add(_message);

                    return true;
                }

                // A query with a sample ID is answered with RSP^K11, which echoes the query
                // parameters. The order message itself comes later from the timer.
                if (_ack.MessageType == MessageType.SampleQuery)
                {
                    if (saveAllMessages)
                    {
                        byte[] message = Encoding.UTF8.GetBytes("Сообщение определено как запрос данных по образцу");
                        Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                    }

                    // Takes its own ID from the shared counter, so this reply and any later order
                    // message have different MSH.10 values.
                    int messageResponse_ID = Interlocked.Increment(ref MessageResponse_ID) - 1;

                    var xmlDocument = XmlCreator.CreateXMLDocument();
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.4", "NorbeZa");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.5", "BA400");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.6", "Biosystems");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", _ack.Date.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "RSP");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "K11");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.3", "RSP_K11");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", messageResponse_ID.ToString());
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", _ack.MessageProcessingID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", _ack.Version);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.15", "ER");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.16", "AL");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", _ack.Encoding);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.21.1", "LAB-27");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.21.2", "IHE");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.1", "AA");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.2", _ack.MessageControlID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK", null);
                    // The hyphen-free control ID goes into QAK.1 and QPD.2, while MSA.2 keeps the
                    // original. For "ab-12" QAK.1 is "ab12".
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK.1", _ack.MessageControlID.Replace("-", ""));
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK.2", "OK");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK.3.1", "WOS");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK.3.2", "Work Order Step");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK.3.3", "IHE_LABTF");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QPD", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "QPD.1.1", "WOS");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QPD.1.2", "Work Order Step");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QPD.1.3", "IHE_LABTF");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QPD.2", _ack.MessageControlID.Replace("-", ""));
                    // The sample ID is echoed unchanged in QPD.3.
                    XmlCreator.AddToXmlDocument(xmlDocument, "QPD.3", _ack.SampleID);

                    // Преобразование XmlDocument в строку
                    MemoryStream dataStream = new MemoryStream();
                    xmlDocument.Save(dataStream);
                    dataStream.Position = 0;
                    StreamReader dataStreamReader = new StreamReader(dataStream);
                    string outString = dataStreamReader.ReadToEnd();
                    dataStreamReader.Close();

                    string outputString = HL7Convert.XML_to_HL7(outString);
                    byte[] outBytes = Encoding.UTF8.GetBytes(outputString);

                    byte[] buffer = new byte[1 + outBytes.Length + 1 + 1 + 1];
                    buffer[0] = VT;
                    System.Array.Copy(outBytes, 0, buffer, 1, outBytes.Length);
                    buffer[buffer.Length - 3] = CR;
                    buffer[buffer.Length - 2] = FS;
                    buffer[buffer.Length - 1] = CR;

                    // The immediate query answer is complete at this point. The copy below
                    // prepares the header for the order message that follows.
                    _MessageBytes.Add(buffer);

                    // Header fields are copied one by one into the shared default, leaving
                    // SampleID out. GenerateSampleQueryResponse reads these on the timer thread to
                    // fill MSH.11, MSH.12 and MSH.18 of its order message.
                    ack_Info_Default.Date = _ack.Date;
                    ack_Info_Default.Encoding = _ack.Encoding;
                    ack_Info_Default.MessageControlID = _ack.MessageControlID;
                    ack_Info_Default.MessageProcessingID = _ack.MessageProcessingID;
                    ack_Info_Default.MessageType = _ack.MessageType;
                    ack_Info_Default.MessageType_9_1 = _ack.MessageType_9_1;
                    ack_Info_Default.MessageType_9_2 = _ack.MessageType_9_2;
                    ack_Info_Default.MessageType_9_3 = _ack.MessageType_9_3;
                    ack_Info_Default.Version = _ack.Version;

                    return true;
                }

                // Any other type, in practice Unknown, is logged and returns false, so the caller
                // sends nothing.
                if (saveAllMessages)
                {
                    byte[] message = Encoding.UTF8.GetBytes("Тип сообщения не определен");
                    Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                }

                return false;
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their stack trace and return false. Frames already
                // added to the list are then not sent, because the caller checks the return value
                // first.
                byte[] message = Encoding.UTF8.GetBytes("Непредвиденная ошибка: " + ex.Message + "\r\n" + ex.StackTrace);
                Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                return false;
            }
        }

        /// <summary>
        /// Shared by every instance. Each builder takes the pre-increment value as its MSH.10,
        /// starting at 1.
        /// </summary>
        static int MessageResponse_ID = 0x01;

        /// <summary>
        /// Builds an OML^O33 order message with a specimen and an order segment but no test
        /// requests. This tells the analyzer there is nothing to run for the sample. It is used for
        /// orders queries and as the fallback in GenerateSampleQueryResponse.
        /// </summary>
        private byte[] GenerateMessageNoData(ACK_Info _ack)
        {
            int messageResponse_ID = Interlocked.Increment(ref MessageResponse_ID) - 1;

            var xmlDocument = XmlCreator.CreateXMLDocument();
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.4", "NorbeZa");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.5", "BA400");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.6", "Biosystems");
            // MSH.7 and ORC.9 both come from _ack.Date. From GenerateSampleQueryResponse that is
            // the date saved from the last sample query, not the current time.
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", _ack.Date.ToString("yyyyMMddHHmmss"));
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "OML");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "O33");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.3", "OML_O33");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", messageResponse_ID.ToString());
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", _ack.MessageProcessingID);
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", _ack.Version);
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.15", "ER");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.16", "AL");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", _ack.Encoding);
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.21.1", "LAB-28");
            XmlCreator.AddToXmlDocument(xmlDocument, "MSH.21.2", "IHE");

            // Numarul intern        
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM", null);
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM.1", "1");
            // The two double-quote characters are HL7's explicit null value, so SPM.2, SPM.4 and
            // SAC.3 are sent as present but empty rather than omitted.
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM.2", "\"\"");  // код бланка ДСЗ
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM.4", "\"\"");  // идентификатор или код пробирки
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM.11.1", "U");
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM.11.2", "Unknown");
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM.11.3", "1");
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM.17", "");
            XmlCreator.AddToXmlDocument(xmlDocument, "SPM.18", "");
            XmlCreator.AddToXmlDocument(xmlDocument, "SAC", null);
            XmlCreator.AddToXmlDocument(xmlDocument, "SAC.3", "\"\"");  // код бланка ДСЗ
            XmlCreator.AddToXmlDocument(xmlDocument, "ORC", null);
            // No OBR segment follows this order segment, so no test is requested.
            XmlCreator.AddToXmlDocument(xmlDocument, "ORC.1", "DC");
            XmlCreator.AddToXmlDocument(xmlDocument, "ORC.2", "");
            XmlCreator.AddToXmlDocument(xmlDocument, "ORC.4", "");
            XmlCreator.AddToXmlDocument(xmlDocument, "ORC.5", "");
            XmlCreator.AddToXmlDocument(xmlDocument, "ORC.9", _ack.Date.ToString("yyyyMMddHHmmss"));

            // Преобразование XmlDocument в строку
            MemoryStream dataStream = new MemoryStream();
            xmlDocument.Save(dataStream);
            dataStream.Position = 0;
            StreamReader dataStreamReader = new StreamReader(dataStream);
            string outString = dataStreamReader.ReadToEnd();
            dataStreamReader.Close();

            string outputString = HL7Convert.XML_to_HL7(outString);
            byte[] outBytes = Encoding.UTF8.GetBytes(outputString);

            byte[] buffer = new byte[1 + outBytes.Length + 1 + 1 + 1];
            buffer[0] = VT;
            System.Array.Copy(outBytes, 0, buffer, 1, outBytes.Length);
            buffer[buffer.Length - 3] = CR;
            buffer[buffer.Length - 2] = FS;
            buffer[buffer.Length - 1] = CR;

            return buffer;
        }

        /// <summary>
        /// Создание сообщение запроса
        /// </summary>
        /// <param name="_Barcode"></param>
        /// <param name="_Message"></param>
        /// <returns></returns>
        private bool GenerateSampleQueryResponse(string _Barcode, out byte[] _Message)
        {
            // Starts empty so that the out value is defined on the exception path, where false
            // tells SendSampleOrderList to send nothing.
            _Message = new byte[0];

            try
            {
                // получить список индикаторов для штрих-кода
                bool isContainerExists = false;
                // The same value is used both for the container lookup and, unchanged, for SPM.2
                // and SAC.3.
                string barcode = _Barcode;

                // With no subscriber the missing handler is logged and the flag is set, so the
                // no-data message is sent instead of failing.
                if (OnOrderContainerRequest == null)
                {
                    byte[] message = Encoding.UTF8.GetBytes("Внутренняя ошибка: служба не отслеживает событие запроса информации о контейнере по его номеру");
                    Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                    isContainerExists = true;
                }

                SimplexAnalyzersCommon.OrderContainerInfo orderContainerInfo = null;
                string orderContainerInfoError;
                // The lookup runs only when a subscriber exists. Its false result is logged and
                // also leads to the no-data message, while orderContainerInfoError is not used.
                if (OnOrderContainerRequest != null &&
                    !OnOrderContainerRequest(barcode, out orderContainerInfo, out orderContainerInfoError))
                {
                    byte[] message = Encoding.UTF8.GetBytes("Не удалось получить информацию о контейнере из БД");
                    Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                    isContainerExists = true;
                }

                // Если нет информации по контейнеру
                if (isContainerExists || orderContainerInfo == null)
                {
                    // формируем сообщение как-будто по данному номеру контейнера нет исследований
                    _Message = GenerateMessageNoData(ack_Info_Default);
                    // Returns true even without container data, so SendSampleOrderList still sends
                    // the no-data message and waits for its acknowledgement.
                    return true;
                }

                int messageResponse_ID = Interlocked.Increment(ref MessageResponse_ID) - 1;
                var xmlDocument = XmlCreator.CreateXMLDocument();

                messageResponse_ID = Interlocked.Increment(ref MessageResponse_ID) - 1;
                xmlDocument = XmlCreator.CreateXMLDocument();

                // The header repeats that of GenerateMessageNoData, except that MSH.7 is the
                // current time and the processing ID, version and encoding come from
                // ack_Info_Default.
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.4", "NorbeZa");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.5", "BA400");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.6", "Biosystems");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", DateTime.Now.ToString("yyyyMMddHHmmss"));
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "OML");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "O33");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.3", "OML_O33");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", messageResponse_ID.ToString());
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", ack_Info_Default.MessageProcessingID);
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", ack_Info_Default.Version);
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.15", "ER");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.16", "AL");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", ack_Info_Default.Encoding);
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.21.1", "LAB-28");
                XmlCreator.AddToXmlDocument(xmlDocument, "MSH.21.2", "IHE");

                XmlCreator.AddToXmlDocument(xmlDocument, "PID", null);
                // Patient identity comes from the container record. A null PatientSName or
                // PatientName is passed to XmlCreator as is, whereas a missing middle name is
                // turned into an empty string.
                XmlCreator.AddToXmlDocument(xmlDocument, "PID.3", orderContainerInfo.PatientId.ToString());
                XmlCreator.AddToXmlDocument(xmlDocument, "PID.5.1", orderContainerInfo.PatientSName);
                XmlCreator.AddToXmlDocument(xmlDocument, "PID.5.2", orderContainerInfo.PatientName);
                XmlCreator.AddToXmlDocument(xmlDocument, "PID.5.3", (String.IsNullOrEmpty(orderContainerInfo.PatientMName) ? "" : orderContainerInfo.PatientMName));
                XmlCreator.AddToXmlDocument(xmlDocument, "PID.5.7", "L");
                // The birth date is written as "yyyyMMdd" with no time part.
                XmlCreator.AddToXmlDocument(xmlDocument, "PID.7", orderContainerInfo.PatientBirthdate.ToString("yyyyMMdd"));
                // Only the exact value "Ж" maps to "F". Every other value, including an empty or
                // unknown one, is sent as "M".
                XmlCreator.AddToXmlDocument(xmlDocument, "PID.8", (orderContainerInfo.PatientSex == "Ж" ? "F" : "M"));

                // Numarul intern        
                XmlCreator.AddToXmlDocument(xmlDocument, "SPM", null);
                XmlCreator.AddToXmlDocument(xmlDocument, "SPM.1", "1");
                // The queried barcode is echoed in SPM.2 and SAC.3, so the analyzer can match this
                // order message to its query.
                XmlCreator.AddToXmlDocument(xmlDocument, "SPM.2", _Barcode);  // код бланка ДСЗ
                XmlCreator.AddToXmlDocument(xmlDocument, "SPM.4", "SER");  // идентификатор или код пробирки
                XmlCreator.AddToXmlDocument(xmlDocument, "SPM.11", "P");
                
                XmlCreator.AddToXmlDocument(xmlDocument, "SAC", null);
                XmlCreator.AddToXmlDocument(xmlDocument, "SAC.3", _Barcode);  // код бланка ДСЗ
             
                int count = 1;
                // Each requested RateId is looked up in DeviceRatesCodes by RateId. One with no
                // entry is skipped silently, so a container whose tests are all unmapped gets a
                // message with patient and specimen data but no order entries.
                foreach (var rateId in orderContainerInfo.RateIdList)
                {
                    // Find returns the first entry with that RateId, so duplicate RateIds in the
                    // options resolve to the earliest entry.
                    var rateDescription = options.DeviceRatesCodes.Find(x => x.RateId == rateId);
                    if (rateDescription != null)
                    {
                        // For each mapped test, the ORC, TQ1 and OBR entries are added through
                        // XmlCreator. ORC.9 carries the order date of the container.
                        XmlCreator.AddToXmlDocument(xmlDocument, "ORC", null);
                        XmlCreator.AddToXmlDocument(xmlDocument, "ORC.1", "NW");
                        XmlCreator.AddToXmlDocument(xmlDocument, "ORC.9", orderContainerInfo.OrderDate.ToString("yyyyMMddHHmmss"));
                        XmlCreator.AddToXmlDocument(xmlDocument, "TQ1", null);
                        XmlCreator.AddToXmlDocument(xmlDocument, "TQ1.9", "R");
                        XmlCreator.AddToXmlDocument(xmlDocument, "OBR", null);
                        // The container order ID is wrapped in literal double quotes. An
                        // OrderContId of 42 is sent as "42", quotes included.
                        XmlCreator.AddToXmlDocument(xmlDocument, "OBR.2", $"\"{orderContainerInfo.OrderContId}\"");
                        // The device code from the options goes into both OBR.4.1 and OBR.4.2.
                        // This is the reverse of the RateDeviceCode lookup used when reading
                        // results.
                        XmlCreator.AddToXmlDocument(xmlDocument, "OBR.4.1", rateDescription.RateDeviceCode);
                        XmlCreator.AddToXmlDocument(xmlDocument, "OBR.4.2", rateDescription.RateDeviceCode);
                        XmlCreator.AddToXmlDocument(xmlDocument, "OBR.4.3", "BA400");

                        count++;
                    }
                }

                // Преобразование XmlDocument в строку
                MemoryStream dataStream = new MemoryStream();
                // Serialised, converted to HL7 and framed exactly as in the other builders: VT,
                // payload, then CR FS CR.
                xmlDocument.Save(dataStream);
                dataStream.Position = 0;
                StreamReader dataStreamReader = new StreamReader(dataStream);
                string outString = dataStreamReader.ReadToEnd();
                dataStreamReader.Close();

                string outputString = HL7Convert.XML_to_HL7(outString);
                byte[] outBytes = Encoding.UTF8.GetBytes(outputString);

                byte[] buffer = new byte[1 + outBytes.Length + 1 + 1 + 1];
                buffer[0] = VT;
                System.Array.Copy(outBytes, 0, buffer, 1, outBytes.Length);
                buffer[buffer.Length - 3] = CR;
                buffer[buffer.Length - 2] = FS;
                buffer[buffer.Length - 1] = CR;

                // Assigned only after the frame is complete, so an exception on the way leaves
                // _Message empty.
                _Message = buffer;

                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, without a stack trace, and false
                // makes the caller skip this barcode.
                byte[] message = Encoding.UTF8.GetBytes(ex.Message);
                Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref message);
                return false;
            }
        }


        /// <summary>
        /// Содержимое 
        /// </summary>
        private class ACK_Info
        {
            /// <summary>
            /// Stays at default(DateTime) when the message had no usable MSH.7. The builders then
            /// write it as "00010101000000".
            /// </summary>
            public DateTime Date;
            /// <summary>
            /// Set by ParseMessage. The caller and GenerateMessageACK branch on it alone.
            /// </summary>
            public MessageType MessageType = MessageType.Unknown;

            /// <summary>
            /// Внутренний Id пробирки
            /// </summary>
            public string SampleID = String.Empty;

            /// <summary>
            /// Filled from MSH.10. It is echoed in MSA.2 and, without hyphens, in QAK.1 and QPD.2.
            /// </summary>
            public string MessageControlID = String.Empty;
            /// <summary>
            /// MSH.11, MSH.12 and MSH.18 values are copied back unchanged into the header of every
            /// reply.
            /// </summary>
            public string MessageProcessingID = String.Empty;
            /// <summary>
            /// The three raw MSH.9 parts that ParseMessage compares to recognise acknowledgements
            /// and queries.
            /// </summary>
            public string MessageType_9_1 = String.Empty;
            public string MessageType_9_2 = String.Empty;
            public string MessageType_9_3 = String.Empty;
            public string Version = String.Empty;
            public string Encoding = String.Empty;
        }

        /// <summary>
        /// Типы сообщений
        /// </summary>
        private enum MessageType
        {
            /// <summary>
            /// Тип сообщения не определен
            /// </summary>
            Unknown = 0,

            /// <summary>
            /// Запрос данных по пробирке
            /// </summary>
            SampleQuery = 1,

            /// <summary>
            /// Запрос данных по заказам
            /// </summary>
            OrdersQuery = 2,

            /// <summary>
            /// Сообщения с результатами
            /// </summary>
            Results = 3,

            /// <summary>
            /// Сообщения подтверждения получения данных
            /// </summary>
            Ack = 4
        }

        /// <summary>
        /// Запрос сообщения для таймера
        /// </summary>
        /// <param name="_State"></param>
        void TimerNeedSendSamplesOrders_Tick(object _State)
        {
            // Runs on a thread-pool thread. A second tick scheduled while one is still draining
            // can overlap with it, and the concurrent queue still hands each barcode to only one
            // of them.
            SendSampleOrderList();
        }

        /// <summary>
        /// Drains every queued barcode, sends one order message per barcode, and waits briefly for
        /// an acknowledgement before the next.
        /// </summary>
        void SendSampleOrderList()
        {
            // Loops until the queue is empty, so barcodes enqueued while this runs are also sent
            // in this pass.
            while (sampleBarcodeQueryList.TryDequeue(out string barcode))
            {
                byte[] toSendBuf;
                // A barcode without order data gets the no-data message; false means nothing
                // could be built, and nothing is sent for that barcode.
                if (GenerateSampleQueryResponse(barcode, out toSendBuf))
                {
                    // Captured before queueing, so only an acknowledgement recorded after this
                    // moment ends the wait below.
                    DateTime beginSendDate = DateTime.Now;

                    tcpListenerManager.AddMessageToQueue(toSendBuf);

                    // Waits at most 20 × 50 ms, that is 1 s, per barcode. With no acknowledgement
                    // it moves on after the full second, so the next message is sent anyway.
                    for (int i = 0; i < 20; i++)
                    {
                        // ackReceivedDate is written by the receive path on another thread. The
                        // loop polls it rather than waiting on a signal.
                        if (beginSendDate < ackReceivedDate) 
                            break;
                        Thread.Sleep(50);
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
