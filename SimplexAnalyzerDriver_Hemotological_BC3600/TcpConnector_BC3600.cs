/*
 * Keeps a TCP client connection to the analyzer open on a background thread, reads HL7 frames from
 * it, turns result messages into a results object and answers each one with an HL7
 * acknowledgement. Start launches ReadCycle, which connects, reads and hands the bytes to
 * ParseMessage; ParseMessage raises OnResultReceived and fills an ACK_Info; GenerateMessageACK
 * turns that into the framed reply that ReadCycle writes back. The caller's thread and the reader
 * thread share isStarted, tcpClient, networkStream and lastMessageReceivedDateTime. The reader
 * thread drops and reopens a connection that has been silent for 20 s. Stop clears the flag,
 * closes the socket and then blocks for 15 s.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Hemotological_BC3600
{
    /// <summary>
    /// One instance drives one analyzer connection. All of its events are raised on the reader
    /// thread, except OnException when Start fails.
    /// </summary>
    class TcpConnector_BC3600
    {
        /// <summary>
        /// The constructor attaches an empty private handler to each of the three events, so the
        /// code raises them without a null check.
        /// </summary>
        public event OnExceptionDelegate OnException;
        public delegate void OnExceptionDelegate(Exception _Exception);

        public event OnResultReceivedDelegate OnResultReceived;
        public delegate void OnResultReceivedDelegate(AnalyzerDriver_Hemotological_BC3600_Results _Results);

        public event OnExchangeMessageReceivedDelegate OnExchangeMessageReceived;
        public delegate void OnExchangeMessageReceivedDelegate(byte[] _Message);

        /// <summary>
        /// Framing bytes: VT opens and CR FS CR closes a frame in ParseMessage and
        /// GenerateMessageACK, and a lone STX is treated as a keep-alive in ReadCycle.
        /// </summary>
        private const byte STX = 0x02; // Начало текстового кадра
        private const byte ACK = 0x06; // Подтверждение приема данных
        private const byte ETX = 0x03; // Конец текстового кадра
        private const byte ETB = 0x17; // Конец промежуточного блока
        private const byte CR = 0x0D; // Возврат каретки
        private const byte LF = 0x0A; // Перевод строки
        private const byte VT = 0x0B; // Начало (завершение) сообщения
        private const byte FS = 0x1C; // Конец сообщения (конец блока)
        private const byte EOT = 0x04; // Конец сообщения

        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by ReadCycle at the top of
        /// each pass, which leaves its loop once it is false.
        /// </summary>
        bool isStarted = false;
        string moduleName = String.Empty;

        NetworkStream networkStream;
        AnalyzerDriver_Hemotological_BC3600_Options options;

        Exception lastException = null;
        /// <summary>
        /// Starts at MinValue and is set on every connect, so the 20 s silence window always counts
        /// from the connect or from the latest received bytes.
        /// </summary>
        DateTime lastMessageReceivedDateTime = DateTime.MinValue;
        int withoutMessageReceivedSecondsMaxInterval = 20; // если сообщение не получали 20 сек., то переоткрыв соединение

        TcpClient tcpClient = null;
        /// <summary>
        /// Only the newest reader thread is kept here; Stop interrupts whichever thread it refers
        /// to.
        /// </summary>
        Thread treadReadCycle;

        public bool IsStarted
        {
            get { return isStarted; }
            private set
            {
                isStarted = value;
            }
        }

        /// <summary>
        /// The getter returns a fresh empty exception when nothing has been stored, so readers
        /// never get null.
        /// </summary>
        public Exception LastException
        {
            get { return lastException ?? new Exception(""); }
            set {
                // OnException is raised only when the text changes. For example, two start
                // failures with the same message raise it once, and a third with a different
                // message raises it again.
                if (lastException == null || lastException.Message != value.Message)
                {
                    OnException(value);
                }
                lastException = value;
            }
        }

        /// <summary>
        /// Results is set only for an ORU^R01 message with at least one recognised OBX parameter;
        /// everything else stays Unknown and gets no acknowledgement.
        /// </summary>
        enum MessageType
        {
            Unknown,
            Results
        };

        /// <summary>
        /// Stores the options and module name; the module name is passed to every Logger.SaveFile
        /// call as the log location key.
        /// </summary>
        public TcpConnector_BC3600(AnalyzerDriver_Hemotological_BC3600_Options _Options, string _ModuleName)
        {
            moduleName = _ModuleName;
            options = _Options;

            // These empty handlers keep the events non-null; outside subscribers are added
            // alongside them.
            this.OnException += TcpConnector_BC3600_OnException;
            this.OnResultReceived += TcpConnector_BC3600_OnResultReceived;
            this.OnExchangeMessageReceived += TcpConnector_BC3600_OnExchangeMessageReceived;
        }

        private void TcpConnector_BC3600_OnExchangeMessageReceived(byte[] _Message)
        {
        }
        private void TcpConnector_BC3600_OnResultReceived(AnalyzerDriver_Hemotological_BC3600_Results _Results)
        {
        }

        private void TcpConnector_BC3600_OnException(Exception _Exception)
        {
        }

        /// <summary>
        /// Установить настройки
        /// </summary>
        public void SetOptions(AnalyzerDriver_Hemotological_BC3600_Options _Options)
        {
            // A running connector is restarted so the new address and port take effect. The reader
            // thread reads options only when it connects, and the Stop call makes this block for
            // 15 s.
            if (IsStarted)
            {
                Stop();
                this.options = _Options;
                Start();
            }
            else
            {
                this.options = _Options;
            }
        }

        /// <summary>
        /// Returns false only if creating or starting the thread throws; a failure to connect is
        /// not reported here but by the reader thread through OnException.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (isStarted)
                {
                    Stop();
                }

                // The flag must be set before the thread starts, or ReadCycle would see false on
                // its first pass and exit at once.
                IsStarted = true;

                treadReadCycle = new Thread(ReadCycle);
                treadReadCycle.Start();

                return true;
            }
            catch (Exception eOpen)
            {
                IsStarted = false;
                LastException = new Exception("Ошибка открытия сокета: " + eOpen.Message);

                return false;
            }
        }

        /// <summary>
        /// Clearing the flag first makes the reader loop break at its next check, where it also
        /// closes any client left over.
        /// </summary>
        public void Stop()
        {
            IsStarted = false;
            try
            {
                if (treadReadCycle != null)
                {
                    // Interrupting wakes the reader thread out of a Sleep or a blocking call; the
                    // resulting exception lands in one of ReadCycle's catch blocks, and the loop
                    // then sees the cleared flag.
                    try { treadReadCycle.Interrupt(); }
                    catch (ThreadInterruptedException) { }
                }

                DisconnectFromTcpServer();
            }
            catch (Exception) { }
            // The caller always waits 15 s here, also when Stop is reached through Start or
            // SetOptions.
            Thread.Sleep(15000);
        }


        /// <summary>
        /// Проверка состояния подключения, разорвать, если не получали сообщения от анализатора более withoutMessageReceivedSecondsMaxInterval сек.
        /// </summary>
        /// <returns>Состояние подключения</returns>
        private bool ConnectedToTcpServer()
        {
            // No client means no connection, so ReadCycle will try ConnectToTcpServer next.
            if (tcpClient == null)
            {
                return false;
            }

            bool res = true;
            // The link counts as dead once 20 s pass with no data. A connect and every read,
            // keep-alive STX or message, refresh lastMessageReceivedDateTime.
            if (lastMessageReceivedDateTime.AddSeconds(withoutMessageReceivedSecondsMaxInterval) < DateTime.Now)
            {
                // A stale link is closed here as a side effect of the check, and both fields are
                // cleared so the next pass opens a new connection.
                tcpClient.Close();
                tcpClient = null;
                networkStream = null;
                res = false;
            }
            return res;
        }
        /// <summary>
        /// Подключение
        /// </summary>
        private bool ConnectToTcpServer()
        {
            // Refusing to connect after Stop keeps the reader thread from reopening a socket while
            // it is shutting down.
            if (!IsStarted)
            {
                return false;
            }

            if (tcpClient == null)
            {
                tcpClient = new TcpClient();
                // With a 1 s receive timeout, a Read that waits for the rest of an open frame and
                // gets nothing throws; the throw is caught in ReadCycle, which then drops the
                // connection.
                tcpClient.ReceiveTimeout = 1 * 1000;
            }

            try
            {
                // Blocks until the connect succeeds or throws. A refused or unreachable endpoint
                // ends in the catch below, and ReadCycle retries after 1 s.
                tcpClient.Connect(options.IpAddress, options.Port);

                if (tcpClient.Connected)
                {
                    if (networkStream == null)
                    {
                        networkStream = tcpClient.GetStream();
                    }
                    // Starts the silence window here, so a link that stays quiet for 20 s after
                    // connecting is reopened.
                    lastMessageReceivedDateTime = DateTime.Now;

                    return true;
                }
                else
                {
                    tcpClient.Close();
                    tcpClient = null;
                    networkStream = null;
                }
            }
            catch (Exception eConnect)
            {
                // Each failed attempt is reported directly, without the repeat filter in
                // LastException, so a device that stays unreachable raises OnException about once
                // per second.
                OnException(eConnect);

                if (tcpClient != null)
                {
                    tcpClient.Close();
                }

                tcpClient = null;
                networkStream = null;
            }

            return false;
        }
        /// <summary>
        /// Отключение
        /// </summary>
        private bool DisconnectFromTcpServer()
        {
            // Always returns true. Clearing both fields is what makes ConnectedToTcpServer report
            // false and forces a reconnect.
            if (tcpClient != null)
            {
                tcpClient.Close();
                tcpClient = null;
                networkStream = null;
            }

            return true;
        }

        /// <summary>
        /// The counter is static, so every connector instance shares it. It is incremented
        /// atomically in GenerateMessageACK, and the first acknowledgement carries 1 in MSH.10.
        /// </summary>
        static int MessageResponse_ID = 1;
        /// <summary>
        /// Each pass runs these steps in order: check the flag, make sure a connection exists,
        /// gather the available bytes, treat silence and keep-alives, then parse the bytes and send
        /// the acknowledgement. Errors are reported and the loop goes on, so the thread ends only
        /// through Stop or the null-stream check.
        /// </summary>
        private void ReadCycle()
        {
            // Bytes are read in chunks of up to 1000 and appended to allMessages.
            byte[] rawBytes = new byte[1000];
            while (true)
            {
                // The buffer starts empty on every pass, so one pass handles exactly the bytes it
                // read.
                byte[] allMessages = new byte[0];

                if (!IsStarted)
                {
                    // A connect that overlapped Stop leaves no client behind
                    DisconnectFromTcpServer();
                    break;
                }
                try
                {
                    //Подключаемся к серверу
                    if (!this.ConnectedToTcpServer())
                    {
                        // When the connect fails, the thread waits 1 s and starts the pass again,
                        // which also rechecks IsStarted.
                        if (!this.ConnectToTcpServer())
                        {
                            Thread.Sleep(1 * 1000);
                            continue;
                        }
                    }

                    // A connection without a stream ends the reader thread; only a new Start runs
                    // another.
                    if (networkStream == null)
                    {
                        break;
                    }

                    try
                    {
                        // Reading goes on while bytes are waiting or, per Helpers.Hl7FrameIsOpen,
                        // while a started frame has not yet been closed.
                        while (networkStream.DataAvailable || Helpers.Hl7FrameIsOpen(allMessages))
                        {
                            // Returns at most rawBytes.Length bytes; a timeout while waiting for
                            // an open frame throws, which is handled by the inner catch.
                            int bytes = networkStream.Read(rawBytes, 0, rawBytes.Length);

                            // Grows the buffer by copying. For example, 1000 buffered bytes plus a
                            // 300-byte read give a 1300-byte buffer with the new bytes at offset
                            // 1000.
                            byte[] buffer = new byte[allMessages.Length + bytes];
                            Array.Copy(allMessages, 0, buffer, 0, allMessages.Length);
                            Array.Copy(rawBytes, 0, buffer, allMessages.Length, bytes);

                            allMessages = buffer;

                            // The pause lets the rest of a message arrive, so one pass usually
                            // gathers a whole frame; a frame whose VT has come is read on until
                            // its FS, however long the gap.
                            Thread.Sleep(50);    // ожидаем начала отправки сообщения
                        }
                        // Any received byte, including a keep-alive, keeps the connection from
                        // being treated as silent.
                        if (allMessages.Length > 0)
                            lastMessageReceivedDateTime = DateTime.Now;

                        // Despite its name, true here means the link is still usable; it turns
                        // false only when an empty read finds the link stale, and
                        // ConnectedToTcpServer has then already closed it.
                        bool disconnected = true;

                        if (allMessages.Length == 0)
                        {
                            disconnected = ConnectedToTcpServer();
                        }

                        if (!disconnected) { continue; }

                        // Nothing arrived and the link is still fresh, so the thread waits briefly
                        // and polls again.
                        if (allMessages.Length == 0)
                        {
                            Thread.Sleep(100);
                            continue;
                        }



                        // анализатор периодически прислыает такие сообщения, чтобы поддерживать соединение
                        if (allMessages.Length == 1 && allMessages[0] == STX)
                        {
                            lastMessageReceivedDateTime = DateTime.Now;
                            Thread.Sleep(100);
                            continue;
                        }


                        ACK_Info ACK_Info;
                        // ParseMessage raises OnExchangeMessageReceived and, for results,
                        // OnResultReceived before this check. Unparsed or unrecognised bytes are
                        // saved both raw and as Base64 for later inspection.
                        if (!ParseMessage(ref allMessages, out ACK_Info) || ACK_Info.MessageType == MessageType.Unknown)
                        {
                            var logBytes = allMessages;
                            Logger.SaveFile(moduleName, "Message_request_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref logBytes);
                            logBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(logBytes));
                            Logger.SaveFile(moduleName, "Message_request_base64_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref logBytes);
                        }
                        //Генерируем ответ
                        if (ACK_Info.MessageType != MessageType.Unknown)
                        {
                            List<byte[]> Confirmation;
                            if (GenerateMessageACK(ACK_Info, out Confirmation))
                            {
                                //Отправляем сообщения подтверждения в порядке очереди
                                for (int i = 0; i < Confirmation.Count; i++)
                                {
                                    byte[] message = Confirmation[i];

                                    // Recovers the ID each acknowledgement carries in MSH.10 for
                                    // the log file name. With one message and the counter moved
                                    // from 5 to 6, this gives 6 - 1 + 0 = 5, as long as no other
                                    // instance has taken an ID in between.
                                    int ack_counter = MessageResponse_ID - Confirmation.Count + i;
									var logBytes = message;
                                    // The reply is written before it is logged, so a write failure
                                    // skips the log and goes to the inner catch.
                                    networkStream.Write(message, 0, message.Length);
                                    Logger.SaveFile(moduleName, $"Message_ack_{ack_counter}_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref logBytes);
                                    logBytes = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(logBytes));
                                    Logger.SaveFile(moduleName, $"Message_ack_{ack_counter}_base64_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref logBytes);
                                }
                            }
                        }

                    }
                    catch (Exception readException)
                    {
                        // Any read, parse or write failure drops the connection, and the next pass
                        // reconnects from scratch.
                        this.OnException(readException);
                        DisconnectFromTcpServer();
                    }

                    // Pause between passes after a message has been handled or an error has been
                    // caught.
                    Thread.Sleep(100);
                }
                catch (Exception tcpServerException)
                {
                    // Catches errors from the connection checks themselves and waits 1 s before
                    // retrying.
                    this.OnException(tcpServerException);
                    Thread.Sleep(1 * 1000);
                    continue;
                }
            }
        }

        /// <summary>
        /// Carries the header fields of a received message from ParseMessage to GenerateMessageACK,
        /// which echoes them in the reply.
        /// </summary>
        class ACK_Info
        {
            public DateTime Date;
            /// <summary>
            /// Taken from MSH.10 and sent back in MSA.2 so the analyzer can match the reply to its
            /// message.
            /// </summary>
            public string MessageControlID;
            public string MessageProcessingID;
            public MessageType MessageType = MessageType.Unknown;
            public string MessageType_9_1;
            public string MessageType_9_2;
            public string Version; //Версия протокола
            public string Encoding; //Кодировка
        }

        /// <summary>
        /// Strips the frame bytes, converts the HL7 text to XML, reads the header and, for ORU^R01,
        /// the patient, barcode and OBX values. Returns false for short input or on any exception,
        /// and true otherwise, even when the type stays Unknown.
        /// </summary>
        private bool ParseMessage(ref byte[] _Message, out ACK_Info _ACK_Info)
        {
            _ACK_Info = new ACK_Info();

            // Every buffer that reaches parsing is published raw, before any check on its length
            // or content.
            OnExchangeMessageReceived(_Message);

            string hl7Message = null;
            // Buffers of four bytes or fewer are not converted, and the method returns false.
            if (_Message.Length > 4)
            {
                int startPos = 0;
                int stopPos = _Message.Length - 1;
                // Skips a leading VT, or STX followed by VT, so the text starts at the first
                // header segment.
                if (_Message[0] == VT)
                {
                    startPos = 1;
                }
                if (_Message[0] == STX && _Message[1] == VT)
                {
                    startPos = 2;
                }
                // Drops the FS and the final CR of the trailer but keeps the first CR. For
                // example, 10 bytes VT, six text bytes, CR, FS, CR give startPos 1 and stopPos 7,
                // so seven bytes are kept: the text plus its CR.
                if (_Message[stopPos] == CR && _Message[stopPos - 1] == FS && _Message[stopPos - 2] == CR)
                {
                    stopPos -= 2;
                }
                // Without the CR FS CR trailer, everything from startPos to the end is decoded as
                // UTF-8.
                byte[] message = new byte[stopPos - startPos + 1];
                Array.Copy(_Message, startPos, message, 0, message.Length);
                hl7Message = System.Text.Encoding.UTF8.GetString(message);
            }
            if (hl7Message == null)
            {
                _ACK_Info.MessageType = MessageType.Unknown;
                return false;
            }

            try
            {
                bool unknown = false;
                // Field values become XML elements named after their positions, such as MSH.9.1; a
                // conversion error goes to the catch and yields false.
                string xml = HL7Converter.HL7Convert.HL7_to_XML(hl7Message, "UTF-8");

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);

                XmlElement? root_element = null;


                // Only the first HL7Message element is used; a document without one throws and is
                // reported as an exception.
                XmlNodeList nodesMessage = xmlDoc.GetElementsByTagName("HL7Message");
                if (nodesMessage.Count > 0)
                {
                    root_element = (XmlElement)nodesMessage[0];
                }
                if (root_element == null)
                {
                    throw new Exception("Не найден 'root_element'");
                }


                _ACK_Info.MessageType_9_1 = GetXmlElementValue(root_element, "MSH.9.1", false);
                _ACK_Info.MessageType_9_2 = GetXmlElementValue(root_element, "MSH.9.2", false);

                string MSH_7 = GetXmlElementValue(root_element, "MSH.7", true);

                // Only observation result messages are parsed further; any other type returns true
                // with MessageType Unknown, so it is logged and left without a reply.
                if (_ACK_Info.MessageType_9_1 == "ORU" && _ACK_Info.MessageType_9_2 == "R01")
                {
                    AnalyzerDriver_Hemotological_BC3600_Results resultItem = new AnalyzerDriver_Hemotological_BC3600_Results();

                    if (!String.IsNullOrEmpty(MSH_7))
                    {
                        // MSH_7 has already been reshaped by GetXmlElementValue. A value in none of
                        // the HL7 forms makes ParseExact throw here, and the catch below reports
                        // it and returns false.
                        _ACK_Info.Date = Helpers.ParseHl7Date(MSH_7);
                        resultItem.DATETIME = _ACK_Info.Date;
                    }

                    // GetXmlElementValue returns an empty string for a missing field, so BARCODE
                    // and the name parts are never null here.
                    resultItem.BARCODE = GetXmlElementValue(root_element, "OBR.3", false);

                    string PID_5_1 = GetXmlElementValue(root_element, "PID.5.1", false);
                    string PID_5_2 = GetXmlElementValue(root_element, "PID.5.2", false);
                    string PID_5_3 = GetXmlElementValue(root_element, "PID.5.3", false);
                    // Builds the patient as family name plus initials. For example, family X,
                    // given Yy and middle Zz give "X Y. Z."; empty parts are left out.
                    resultItem.PATIENT = PID_5_1;
                    if (!String.IsNullOrEmpty(PID_5_2))
                    {
                        resultItem.PATIENT += " " + PID_5_2.Substring(0, 1) + ".";
                    }
                    if (!String.IsNullOrEmpty(PID_5_3))
                    {
                        resultItem.PATIENT += " " + PID_5_3.Substring(0, 1) + ".";
                    }
                    resultItem.BARCODE_PATIENT = resultItem.BARCODE + " - " + resultItem.PATIENT;

                    int cntParams = 0;
                    // Only the first OBX.3.2 and OBX.5 inside each OBX are used, and an OBX that
                    // lacks either is skipped.
                    foreach (XmlElement xmlOBX in xmlDoc.GetElementsByTagName("OBX"))
                    {
                        XmlNodeList _OBX_3_2 = xmlOBX.GetElementsByTagName("OBX.3.2");
                        if (_OBX_3_2 == null || _OBX_3_2.Count == 0) { continue; }
                        XmlElement _OBX_3_2_el = (XmlElement)_OBX_3_2[0];

                        XmlNodeList _OBX_5 = xmlOBX.GetElementsByTagName("OBX.5");
                        if (_OBX_5 == null || _OBX_5.Count == 0) { continue; }
                        XmlElement _OBX_5_el = (XmlElement)_OBX_5[0];

                        string name = _OBX_3_2_el.InnerText;
                        string value = _OBX_5_el.InnerText;

                        // Names are matched exactly and case-sensitively against 21 parameters.
                        // Unmatched names are ignored, and a repeated name keeps the last value.
                        if (name == "WBC") { cntParams++; resultItem.WBC = value; }
                        else if (name == "LYM#") { cntParams++; resultItem.LYM = value; }
                        else if (name == "LYM%") { cntParams++; resultItem.LYM_PROC = value; }
                        else if (name == "RBC") { cntParams++; resultItem.RBC = value; }
                        else if (name == "HGB") { cntParams++; resultItem.HGB = value; }
                        else if (name == "MCV") { cntParams++; resultItem.MCV = value; }
                        else if (name == "MCH") { cntParams++; resultItem.MCH = value; }
                        else if (name == "MCHC") { cntParams++; resultItem.MCHC = value; }
                        else if (name == "RDW-CV") { cntParams++; resultItem.RDW_CV = value; }
                        else if (name == "RDW-SD") { cntParams++; resultItem.RDW_SD = value; }
                        else if (name == "HCT") { cntParams++; resultItem.HCT = value; }

                        else if (name == "PLT") { cntParams++; resultItem.PLT = value; }
                        else if (name == "MPV") { cntParams++; resultItem.MPV = value; }
                        else if (name == "PDW") { cntParams++; resultItem.PDW = value; }
                        else if (name == "PCT") { cntParams++; resultItem.PCT = value; }
                        else if (name == "MID#") { cntParams++; resultItem.MID = value; }
                        else if (name == "MID%") { cntParams++; resultItem.MID_PROC = value; }
                        else if (name == "GRAN#") { cntParams++; resultItem.GRAN = value; }
                        else if (name == "GRAN%") { cntParams++; resultItem.GRAN_PROC = value; }
                        else if (name == "PLCC") { cntParams++; resultItem.PLCC = value; }
                        else if (name == "PLCR") { cntParams++; resultItem.PLCR = value; }
                    }
                    // One recognised parameter is enough for the message to count as a result and
                    // to be acknowledged.
                    if (cntParams > 0) { _ACK_Info.MessageType = MessageType.Results; }

                    if (cntParams == 0) { unknown = true; }

                    // A result message with no recognised parameter is saved as converted XML. The
                    // file name has second resolution, and the message gets no reply.
                    if (unknown)
                    {
                        var logBytes = _Message;
                        MemoryStream unknownStream = new MemoryStream();
                        xmlDoc.Save(unknownStream);
                        unknownStream.Position = 0;
                        logBytes = unknownStream.ToArray();
                        Logger.SaveFile(moduleName, $"Message_unknown_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref logBytes);
                    }

                    XmlNodeList xmlNodeList;
                    // These header values are looked up anywhere in the document, and the first
                    // match wins; a missing field leaves null, which GenerateMessageACK passes on
                    // as is.
                    xmlNodeList = xmlDoc.GetElementsByTagName("MSH.10");
                    if (xmlNodeList != null && xmlNodeList.Count > 0)
                    {
                        _ACK_Info.MessageControlID = xmlNodeList[0].InnerText;
                    }
                    xmlNodeList = xmlDoc.GetElementsByTagName("MSH.11");
                    if (xmlNodeList != null && xmlNodeList.Count > 0)
                    {
                        _ACK_Info.MessageProcessingID = xmlNodeList[0].InnerText;
                    }
                    xmlNodeList = xmlDoc.GetElementsByTagName("MSH.12");
                    if (xmlNodeList != null && xmlNodeList.Count > 0)
                    {
                        _ACK_Info.Version = xmlNodeList[0].InnerText;
                    }
                    xmlNodeList = xmlDoc.GetElementsByTagName("MSH.18");
                    if (xmlNodeList != null && xmlNodeList.Count > 0)
                    {
                        _ACK_Info.Encoding = xmlNodeList[0].InnerText;
                    }

                    // Without a readable MSH.7, the reply date falls back to DateTime.MinValue.
                    _ACK_Info.Date = resultItem.DATETIME ?? DateTime.MinValue;
                    if (_ACK_Info.MessageType == MessageType.Results)
                    {
                        // Subscribers run on the reader thread before the reply is sent, so a slow
                        // handler delays the acknowledgement.
                        OnResultReceived(resultItem);
                    }

                    return true;
                }

                // Reached for every message type other than ORU^R01.
                _ACK_Info.MessageType = MessageType.Unknown;
                return true;
            }
            catch (Exception ex)
            {
                // Covers conversion, XML, date-parse and handler errors; ReadCycle then saves the
                // raw bytes.
                OnException(ex);
                return false;
            }
        }
        /// <summary>
        /// Returns the inner text of the first matching descendant, or an empty string when there
        /// is none or it is empty. With _IsDate set, the value is reshaped for display.
        /// </summary>
        public string GetXmlElementValue(XmlElement _Element, string _Find, bool _IsDate)
        {
            string value = "";

            // Searches all descendants, so a name such as OBR.3 matches wherever it first appears
            // below the element.
            XmlNodeList nodes = _Element.GetElementsByTagName(_Find);
            if (nodes != null && nodes.Count > 0)
            {
                if (!String.IsNullOrEmpty(nodes[0].InnerText))
                {
                    value = nodes[0].InnerText;
                }
            }


            // Eight digits in yyyyMMdd form become dd.MM.yyyy, and fourteen digits in
            // yyyyMMddHHmmss form become dd.MM.yyyy HH:mm:ss; any other length is returned
            // unchanged.
            if (_IsDate)
            {
                DateTime date;
                if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    value = date.ToString("dd.MM.yyyy");
                }
                // After the first format has matched, the value contains dots and cannot match
                // this one, so a date is never reshaped twice.
                if (DateTime.TryParseExact(value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                {
                    value = date.ToString("dd.MM.yyyy HH:mm:ss");
                }


            }

            return value;
        }

        /// <summary>
        /// Produces a list with one framed reply for a Results message. It returns false, after
        /// writing a diagnostic or error file, for any other type or when building the reply fails.
        /// </summary>
        private bool GenerateMessageACK(ACK_Info _ACK_Info, out List<byte[]> _MessageBytes)
        {
            _MessageBytes = new List<byte[]>();

            try
            {
                // определено как результаты по образцу
                if (_ACK_Info.MessageType == MessageType.Results)
                {
                    var logBytes = System.Text.Encoding.UTF8.GetBytes("Сообщение определено как результаты по образцу");
                    Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref logBytes);

                    // Increment returns the new value, so subtracting one gives the ID this reply
                    // uses: the first reply gets 1 and the counter moves to 2.
                    int ackMessageID = Interlocked.Increment(ref MessageResponse_ID) - 1;

                    XmlDocument xmlDoc = HL7Converter.XmlCreator.CreateXMLDocument();
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH", null);
                    // MSH.1 and MSH.2 set the field separator and encoding characters that
                    // XML_to_HL7 uses for the reply; MSH.3 to MSH.6 are fixed application and
                    // facility identifiers.
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.1", "|");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.2", "^~\\&");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.3", "LIS");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.4", "NorbeZa");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.5", "BC3600");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.6", "Mindray");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.7", _ACK_Info.Date.ToString("yyyyMMddHHmmss"));
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.9.1", "ACK");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.9.2", "R01");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.10", ackMessageID.ToString());
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.11", _ACK_Info.MessageProcessingID);
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.12", _ACK_Info.Version);
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSH.18", _ACK_Info.Encoding);
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSA", null);
                    // AA means the message was accepted; MSA.2 echoes the control ID of the
                    // received message.
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSA.1", "AA");
                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDoc, "MSA.2", _ACK_Info.MessageControlID);

                    // The XML is saved to memory and read back as a string, because XML_to_HL7
                    // takes text.
                    MemoryStream memoryStream = new MemoryStream();
                    xmlDoc.Save(memoryStream);
                    memoryStream.Position = 0;
                    StreamReader sr = new StreamReader(memoryStream);
                    string xml = sr.ReadToEnd();
                    sr.Close();


                    // The HL7 text is encoded as UTF-8, the same encoding ParseMessage uses to
                    // decode incoming frames.
                    string ack_hl7 = HL7Converter.HL7Convert.XML_to_HL7(xml);

                    byte[] message_bytes = System.Text.Encoding.UTF8.GetBytes(ack_hl7);
                    // The frame is four bytes longer than the text. For example, 120 text bytes
                    // give a 124-byte frame with VT at 0 and CR, FS, CR at 121 to 123, the same
                    // trailer ParseMessage strips.
                    byte[] message = new byte[1 + message_bytes.Length + 1 + 1 + 1];
                    message[0] = VT;
                    Array.Copy(message_bytes, 0, message, 1, message_bytes.Length);
                    message[message.Length - 3] = CR;
                    message[message.Length - 2] = FS;
                    message[message.Length - 1] = CR;

                    _MessageBytes.Add(message);

                    return true;
                }



                // Any non-result type is logged as unidentified and gets no reply.
                var diagnosticBytes = System.Text.Encoding.UTF8.GetBytes("Тип сообщения не определен");
                Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref diagnosticBytes);
                return false;


            }
            catch (Exception ee)
            {
                // Failures here are written to a file with their stack trace rather than raised
                // through OnException, and no reply is sent.
                var errorBytes = System.Text.Encoding.UTF8.GetBytes("Непредвиденная ошибка: " + ee.Message + "\r\n" + ee.StackTrace);
                Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref errorBytes);
                return false;
            }
        }



    }
}
