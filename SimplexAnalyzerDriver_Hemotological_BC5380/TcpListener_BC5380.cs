using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SimplexAnalyzerDriver_Hemotological_BC5380
{
    internal class TcpListener_BC5380
    {
        private const byte STX = 0x02;
        private const byte ACK = 0x06;
        private const byte ETX = 0x03;
        private const byte ETB = 0x17;
        private const byte CR = 0x0D;
        private const byte LF = 0x0A;
        /// <summary>
        /// VT opens a frame and CR FS CR closes it. ParseMessage strips these bytes from incoming
        /// buffers and GetmerateMessageACK writes them around outgoing replies.
        /// </summary>
        private const byte VT = 0x0B;
        private const byte FS = 0x1C;
        private const byte EOT = 0x04;

        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by ReadCycle on the reader
        /// thread. ReadCycle checks it before each accept, and its catch block checks it to decide
        /// whether a socket error gets reported.
        /// </summary>
        private bool isStarted;
        public bool IsStarted { get { return isStarted; } private set { isStarted = value; } }

        /// <summary>
        /// Replaced only through the constructor and SetOptions. Start reads the address and port
        /// from it, and the sample query reply reads RefGroups and TestModes from it.
        /// </summary>
        private AnalyzerDriver_Hemotological_BC5380_Options options = null!;
        private Exception? lastException;
        public Exception LastException
        {
            // The getter never returns null. When nothing has been stored yet, it builds a new
            // generic exception on each read.
            get { return lastException ?? new Exception("Неизвестная ошибка"); }
            set
            {
                // OnException fires only when the message text differs from the stored one. A
                // socket error that repeats on every accept attempt is therefore raised once,
                // while the field is still updated every time.
                if (lastException == null || lastException.Message != value.Message)
                {
                    OnException.Invoke(value);
                }

                lastException = value;
            }
        }

        /// <summary>
        /// The constructor attaches handlers to this event and the next two, so their Invoke calls
        /// have a subscriber. OnOrderContainerRequest gets no handler here, which is why
        /// GetmerateMessageACK checks it for null.
        /// </summary>
        public event OnExceptionDelegate OnException = null!;
        public event OnResultReceivedDelegate OnResultReceived = null!;
        public event OnExchangeMessageReceivedDelegate OnExchangeMessageReceived = null!;
        public event AnalyzerDriver_Base.OrderContainerRequestDelegate OnOrderContainerRequest = null!;

        /// <summary>
        /// Start builds a new listener and a new thread each time. Stop works on whichever pair was
        /// created last.
        /// </summary>
        private TcpListener tcpListener = null!;
        private Thread treadReadCycle = null!;

        /// <summary>
        /// Passed as the first argument to every Logger.SaveFile call, so all log files of this
        /// listener are filed under this module.
        /// </summary>
        private string moduleName = string.Empty;

        /// <summary>
        /// Both arguments are stored as given. The empty handlers attached here keep the
        /// unconditional Invoke calls in ParseMessage and the LastException setter from running
        /// against events with no subscriber.
        /// </summary>
        public TcpListener_BC5380(AnalyzerDriver_Hemotological_BC5380_Options _Options, string _ModuleName)
        {
            moduleName = _ModuleName;
            options = _Options;

            this.OnException += TcpListener_BC5380_OnException;
            this.OnResultReceived += TcpListener_BC5380_OnResultReceived;
            this.OnExchangeMessageReceived += TcpListener_BC5380_OnExchangeMessageReceived;
        }

        void TcpListener_BC5380_OnExchangeMessageReceived(byte[] _Message)
        {
        }

        void TcpListener_BC5380_OnResultReceived(AnalyzerDriver_Hemotological_BC5380_Results _Results)
        {
        }

        void TcpListener_BC5380_OnException(Exception _Exception)
        {
        }

        /// <summary>
        /// When the listener is running, it is stopped and started again so that a new address or
        /// port takes effect. Because Stop sleeps for five seconds, this call blocks for at least
        /// that long. When the listener is not running, the options are only stored for the next
        /// Start.
        /// </summary>
        public void SetOptions(AnalyzerDriver_Hemotological_BC5380_Options _Options)
        {
            if (IsStarted == true)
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
        /// Any running session is stopped first, so the port is released before it is bound again.
        /// Returns false, with the flag cleared and LastException set, if the address fails to
        /// parse or the socket cannot be bound.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (IsStarted == true)
                {
                    Stop();
                }

                // Set before the thread starts, because ReadCycle leaves at once when it finds the
                // flag false.
                IsStarted = true;

                var iPAddress = IPAddress.Parse(options.IpAddress);
                tcpListener = new TcpListener(iPAddress, options.Port);
                // The backlog of 1 allows a single pending connection. ReadCycle accepts the next
                // client only after the current one is done.
                tcpListener.Start(1);

                treadReadCycle = new Thread(ReadCycle);
                treadReadCycle.Start();

                return true;
            }
            catch (Exception e)
            {
                IsStarted = false;

                LastException = new Exception($"Ошибка открытия сокета: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// The flag is cleared first. Stopping the listener then makes the blocked AcceptTcpClient
        /// in ReadCycle throw, and the catch block there sees the flag false, reports nothing, and
        /// the loop exits at its next check. Interrupt wakes the thread if it is inside
        /// Thread.Sleep, and the ThreadInterruptedException is raised on that thread and caught by
        /// its catch-all.
        /// </summary>
        public void Stop()
        {
            IsStarted = false;

            try
            {
                if (tcpListener != null)
                {
                    tcpListener.Stop();
                }

                if (treadReadCycle != null)
                {
                    try
                    {
                        treadReadCycle.Interrupt();
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            // The method does not wait on the reader thread itself. This fixed pause is the only
            // delay given for the thread to wind down before the caller goes on, for example
            // before Start binds the port again.
            Thread.Sleep(5000);
        }

        /// <summary>
        /// Body of the background thread. The outer loop accepts clients one after another, and the
        /// inner loop reads messages from the current client until it disconnects or a read fails.
        /// Failures from parsing and replying never leave this method, because ParseMessage and
        /// GetmerateMessageACK catch their own exceptions. Socket exceptions close the client, and
        /// the outer loop then goes on to the next accept.
        /// </summary>
        private void ReadCycle()
        {
            // Each read takes at most 1000 bytes, which matches the receive buffer size set on
            // every accepted client.
            byte[] cycleBuff = new byte[1000];
            byte[] allBuff;
            byte[] tempBuff;

            // Guards against a thread started with no listener. In practice Start assigns the
            // listener before starting the thread.
            if (tcpListener == null)
            {
                return;
            }

            while (true)
            {
                // Checked once per accepted client. A client being served keeps the thread in the
                // inner loop even after the flag is cleared, until its socket is closed or a read
                // fails.
                if (IsStarted == false)
                {
                    break;
                }

                // Declared outside the try block so that the catch block can close a client that
                // was accepted before the failure.
                TcpClient tcpClient = null;
                try
                {
                    // получем сокет при подключении
                    tcpClient = tcpListener.AcceptTcpClient();

                    // таймаут чтения сокета
                    tcpClient.ReceiveTimeout = 15000;

                    // размер приемного буфера
                    tcpClient.ReceiveBufferSize = 1000;

                    // получем поток
                    var networkStream = tcpClient.GetStream();

                    // With the 15-second ReceiveTimeout, a Read that waits that long for the rest
                    // of an open frame throws IOException. The catch block then closes this
                    // client.
                    bool clientIsHere = true;
                    while (clientIsHere == true)
                    {
                        // A new empty buffer for each message, so nothing carries over from the
                        // previous message.
                        allBuff = new byte[0];

                        // задержка для чтения всего пакета
                        Thread.Sleep(50);

                        int bytesRead;
                        // Message boundaries rest on timing: reading stops once no byte arrives
                        // within 50 ms, unless a message's VT has come and its FS not yet. Two
                        // messages in one burst are parsed as one.
                        while (networkStream.DataAvailable || Helpers.Hl7FrameIsOpen(allBuff))
                        {
                            // считываем часть сообщения
                            bytesRead = networkStream.Read(cycleBuff, 0, cycleBuff.Length);

                            // склеиваем часть сообшения с основным буфером
                            tempBuff = new byte[allBuff.Length + bytesRead];
                            // Each chunk is appended by copying into a new array of the combined
                            // length. For example, reads of 1000 and then 300 bytes give buffers
                            // of 1000 and then 1300 bytes.
                            Array.Copy(allBuff, 0, tempBuff, 0, allBuff.Length);
                            Array.Copy(cycleBuff, 0, tempBuff, allBuff.Length, bytesRead);
                            allBuff = tempBuff;

                            // задержка для чтения всего пакета
                            Thread.Sleep(50);
                        }

                        // The connection is probed only when nothing was read. A buffer that holds
                        // data is always processed, even if the peer has already closed.
                        bool clientIsConnected = true;
                        if (allBuff.Length == 0)
                        {
                            // Poll with a zero timeout returns at once. Since DataAvailable was
                            // false just before, a readable socket here is taken to mean the peer
                            // has closed.
                            clientIsConnected = ClientIsConnected(tcpClient);
                        }

                        if (clientIsConnected == false)
                        {
                            clientIsHere = false;
                        }
                        else if (allBuff.Length == 0)
                        {
                            // An idle connection is polled about every 150 ms, made up of this 100
                            // ms wait and the 50 ms wait at the top of the loop.
                            Thread.Sleep(100);
                        }
                        else
                        {
                            ACK_Info messageAckInfo;

                            // The boolean result is ignored. Whether a reply is sent depends only
                            // on the MessageType that ParseMessage put into messageAckInfo.
                            ParseMessage(ref allBuff, out messageAckInfo);

                            // The raw bytes are logged first, because the next step replaces the
                            // buffer with its Base64 text. Parsing must stay ahead of that
                            // replacement.
                            Logger.SaveFile(moduleName, $"Message_request_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref allBuff);

                            allBuff = Encoding.UTF8.GetBytes(Convert.ToBase64String(allBuff));
                            Logger.SaveFile(moduleName, $"Message_base64_request_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref allBuff);

                            byte[] messageBytes_ACK;
                            // The short-circuit skips GetmerateMessageACK for Unknown messages.
                            // Messages without a recognised type get no reply and produce no
                            // diagnostic log.
                            if (messageAckInfo.MessageType != MessageType.Unknown && GetmerateMessageACK(messageAckInfo, out messageBytes_ACK) == true)
                            {
                                networkStream.Write(messageBytes_ACK, 0, messageBytes_ACK.Length);

                                Logger.SaveFile(moduleName, $"Message_ack_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref messageBytes_ACK);

                                messageBytes_ACK = Encoding.UTF8.GetBytes(Convert.ToBase64String(messageBytes_ACK));
                                Logger.SaveFile(moduleName, $"Message_base64_ack_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref messageBytes_ACK);
                            }
                        }
                    }

                    // Reached when the peer disconnects normally. The outer loop then waits for
                    // the next client.
                    tcpClient.Close();
                }
                catch (Exception e)
                {
                    // Also reached after Stop, when the stopped listener makes the accept fail. In
                    // that case the flag is false and the error is not reported.
                    tcpClient?.Close();
                    if (isStarted == true)
                    {
                        LastException = new Exception($"Ошибка чтения сокета: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when Poll reports the socket as readable. The caller asks only after
        /// finding no data, so readable here means the connection was closed or reset.
        /// </summary>
        private bool ClientIsConnected(TcpClient _TcpClient)
        {
            bool connected = true;

            if (_TcpClient.Client.Poll(0, SelectMode.SelectRead) == true)
            {
                connected = false;
            }

            return connected;
        }

        /// <summary>
        /// The raw message is raised through OnExchangeMessageReceived before any check. The method
        /// then strips the framing, converts the HL7 text to XML, and reads the MSH, ORC, OBR, PID
        /// and OBX fields it needs. It returns true for a query, and for any message that converts
        /// without error even when no result values were found. In that case MessageType stays
        /// Unknown, so no reply is sent. Conversion failures are raised through OnException and
        /// make it return false.
        /// </summary>
        private bool ParseMessage(ref byte[] _Message, out ACK_Info _ACK_Info)
        {
            _ACK_Info = new ACK_Info();

            // Raised for every buffer, including ones too short to parse.
            OnExchangeMessageReceived.Invoke(_Message);

            string? hl7 = null;
            // Needing more than five bytes keeps the trailer check at endInd - 2 inside the array.
            // Shorter buffers leave hl7 null and the method returns false with MessageType still
            // Unknown, so no reply is sent.
            if (_Message.Length > 5)
            {
                // отсекаем начало и конец
                int startInd = 0;
                int endInd = _Message.Length - 1;
                // The leading VT is optional and only one byte is dropped. For a 10-byte buffer of
                // VT, six payload bytes and CR FS CR, startInd is 1 and endInd drops from 9 to 6,
                // so bufHL7 holds the six payload bytes. A trailer that lacks any of the three
                // bytes is left in the text.
                if (_Message[0] == VT)
                {
                    startInd = 1;
                }

                if (_Message[endInd] == CR && _Message[endInd - 1] == FS && _Message[endInd - 2] == CR)
                {
                    endInd -= 3;
                }

                byte[] bufHL7 = new byte[endInd - startInd + 1];
                Array.Copy(_Message, startInd, bufHL7, 0, bufHL7.Length);
                hl7 = Encoding.UTF8.GetString(bufHL7);
            }

            if (hl7 == null)
            {
                return false;
            }
            else
            {
                try
                {
                    // The converter's output is searched by element names such as MSH.9.1 or
                    // OBX.5, which name a segment, a field and a component.
                    string xml = HL7Converter.HL7Convert.HL7_to_XML(hl7, "UTF-8");
                    var doc = new System.Xml.XmlDocument();
                    doc.LoadXml(xml);

                    // получаем данные из xml-документа
                    System.Xml.XmlElement? rootElement = null;
                    // Only the first HL7Message element is used. When none exists, the throw below
                    // is caught at the end of this method, so the message is reported through
                    // OnException and left as Unknown.
                    foreach (System.Xml.XmlElement elem in doc.GetElementsByTagName("HL7Message"))
                    {
                        rootElement = elem;
                        break;
                    }

                    if (rootElement == null)
                    {
                        throw new Exception("Не найден элемент 'root_element'");
                    }

                    // получаем тип сообщения
                    _ACK_Info.MessageType_9_1 = GetXmlElementValue(rootElement, "MSH.9.1", false);
                    _ACK_Info.MessageType_9_2 = GetXmlElementValue(rootElement, "MSH.9.2", false);

                    string txtBuffer = GetXmlElementValue(rootElement, "ORC.1", false);
                    // A sample query is recognised only by MSH.9 of ORM^O01 together with an ORC.1
                    // of RF. It returns at once, so no results object is built and
                    // OnResultReceived is not raised.
                    if (_ACK_Info.MessageType_9_1 == "ORM" && _ACK_Info.MessageType_9_2 == "O01" && txtBuffer == "RF")
                    {
                        _ACK_Info.MessageType = MessageType.SampleQuery;

                        // номер пробирки
                        _ACK_Info.SampleID = GetXmlElementValue(rootElement, "ORC.3", false);

                        // данные о версии стандарта и кодировке
                        _ACK_Info.MessageControlID = GetXmlElementValue(rootElement, "MSH.10", false);
                        _ACK_Info.MessageProcessingID = GetXmlElementValue(rootElement, "MSH.11", false);
                        _ACK_Info.Version = GetXmlElementValue(rootElement, "MSH.12", false);
                        _ACK_Info.Encoding = GetXmlElementValue(rootElement, "MSH.18", false);

                        // дата результата
                        txtBuffer = GetXmlElementValue(rootElement, "MSH.7", true);
                        if (string.IsNullOrEmpty(txtBuffer) == false)
                        {
                            _ACK_Info.Date = Helpers.ParseHl7Date(txtBuffer);
                        }

                        return true;
                    }

                    // создаем объект результатов
                    AnalyzerDriver_Hemotological_BC5380_Results results = new AnalyzerDriver_Hemotological_BC5380_Results();

                    // дата результата
                    txtBuffer = GetXmlElementValue(rootElement, "MSH.7", true);
                    if (string.IsNullOrEmpty(txtBuffer) == false)
                    {
                        results.DATETIME = Helpers.ParseHl7Date(txtBuffer);
                    }

                    // номер пробирки
                    results.BARCODE = GetXmlElementValue(rootElement, "OBR.3", false);

                    // Name parts are joined with single spaces and empty parts are skipped. For
                    // example, parts A, B and an empty third give "A B", and with a barcode of
                    // 123, BARCODE_PATIENT becomes "123 - A B".
                    results.PATIENT = GetXmlElementValue(rootElement, "PID.5.1", false);
                    txtBuffer = GetXmlElementValue(rootElement, "PID.5.2", false);
                    if (string.IsNullOrEmpty(txtBuffer) == false)
                    {
                        results.PATIENT += " " + txtBuffer;
                    }

                    txtBuffer = GetXmlElementValue(rootElement, "PID.5.3", false);
                    if (string.IsNullOrEmpty(txtBuffer) == false)
                    {
                        results.PATIENT += " " + txtBuffer;
                    }

                    results.BARCODE_PATIENT = results.BARCODE + " - " + results.PATIENT;

                    string testName = "";
                    string testValue = "";

                    int measuredValueCount = 0;

                    // Searched across the whole document rather than under rootElement, so OBX
                    // segments anywhere in the converted message are included.
                    var observationXmlElements = doc.GetElementsByTagName("OBX");
                    foreach (System.Xml.XmlElement observationXmlElement in observationXmlElements)
                    {
                        // получаем имя теста
                        testName = GetXmlElementValue(observationXmlElement, "OBX.3.2", false);
                        if (string.IsNullOrEmpty(testName) == false)
                        {
                            // из имени теста удаляем "*"
                            testName = testName.Replace("*", "");

                            // получаем значение теста
                            testValue = GetXmlElementValue(observationXmlElement, "OBX.5", false);

                            if (string.IsNullOrEmpty(testValue) == false)
                            {
                                // сохраняем результат
                                switch (testName)
                                {
                                    case "WBC":
                                        measuredValueCount++;
                                        results.WBC = testValue;
                                        break;
                                    case "NEU%":
                                        measuredValueCount++;
                                        results.Neu_proc = testValue;
                                        break;
                                    case "LYM%":
                                        measuredValueCount++;
                                        results.Lym_proc = testValue;
                                        break;
                                    case "MON%":
                                        measuredValueCount++;
                                        results.Mon_proc = testValue;
                                        break;
                                    case "EOS%":
                                        measuredValueCount++;
                                        results.Eos_proc = testValue;
                                        break;
                                    case "BAS%":
                                        measuredValueCount++;
                                        results.Bas_proc = testValue;
                                        break;
                                    case "NEU#":
                                        measuredValueCount++;
                                        results.Neu = testValue;
                                        break;
                                    case "LYM#":
                                        measuredValueCount++;
                                        results.Lym = testValue;
                                        break;
                                    case "MON#":
                                        measuredValueCount++;
                                        results.Mon = testValue;
                                        break;
                                    case "EOS#":
                                        measuredValueCount++;
                                        results.Eos = testValue;
                                        break;
                                    case "BAS#":
                                        measuredValueCount++;
                                        results.Bas = testValue;
                                        break;
                                    case "ALY%":
                                        measuredValueCount++;
                                        results.ALY_proc = testValue;
                                        break;
                                    case "LIC%":
                                        measuredValueCount++;
                                        results.LIC_proc = testValue;
                                        break;
                                    case "ALY#":
                                        measuredValueCount++;
                                        results.ALY = testValue;
                                        break;
                                    case "LIC#":
                                        measuredValueCount++;
                                        results.LIC = testValue;
                                        break;
                                    case "NLR":
                                        measuredValueCount++;
                                        results.NLR = testValue;
                                        break;
                                    case "PLR":
                                        measuredValueCount++;
                                        results.PLR = testValue;
                                        break;
                                    case "RBC":
                                        measuredValueCount++;
                                        results.RBC = testValue;
                                        break;
                                    case "HGB":
                                        measuredValueCount++;
                                        results.HGB = testValue;
                                        break;
                                    case "HCT":
                                        measuredValueCount++;
                                        results.HCT = testValue;
                                        break;
                                    case "MCV":
                                        measuredValueCount++;
                                        results.MCV = testValue;
                                        break;
                                    case "MCH":
                                        measuredValueCount++;
                                        results.MCH = testValue;
                                        break;
                                    case "MCHC":
                                        measuredValueCount++;
                                        results.MCHC = testValue;
                                        break;
                                    case "RDW-CV":
                                        measuredValueCount++;
                                        results.RDW_CV = testValue;
                                        break;
                                    case "RDW-SD":
                                        measuredValueCount++;
                                        results.RDW_SD = testValue;
                                        break;
                                    case "PLT":
                                        measuredValueCount++;
                                        results.PLT = testValue;
                                        break;
                                    case "MPV":
                                        measuredValueCount++;
                                        results.MPV = testValue;
                                        break;
                                    case "PDW":
                                        measuredValueCount++;
                                        results.PDW = testValue;
                                        break;
                                    case "PCT":
                                        measuredValueCount++;
                                        results.PCT = testValue;
                                        break;
                                }
                            }
                        }
                    }

                    // A message with no recognised, non-empty test value stays Unknown. It then
                    // raises no result event and gets no acknowledgement.
                    if (measuredValueCount > 0)
                    {
                        _ACK_Info.MessageType = MessageType.Results;
                    }

                    // данные о версии стандарта и кодировке
                    _ACK_Info.MessageControlID = GetXmlElementValue(rootElement, "MSH.10", false);
                    _ACK_Info.MessageProcessingID = GetXmlElementValue(rootElement, "MSH.11", false);
                    _ACK_Info.Version = GetXmlElementValue(rootElement, "MSH.12", false);
                    _ACK_Info.Encoding = GetXmlElementValue(rootElement, "MSH.18", false);

                    // The acknowledgement echoes the date taken from MSH.7 of this message.
                    _ACK_Info.Date = results.DATETIME;

                    if (_ACK_Info.MessageType == MessageType.Results)
                    {
                        OnResultReceived.Invoke(results);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Raised directly rather than through LastException, so repeated parse errors
                    // are not collapsed into one report.
                    OnException.Invoke(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the inner text of the first descendant with the given tag name, or an empty
        /// string when there is none. With the date flag, 8-digit yyyyMMdd text becomes dd.MM.yyyy
        /// and 14-digit yyyyMMddHHmmss text becomes dd.MM.yyyy HH:mm:ss. Any other text is returned
        /// unchanged.
        /// </summary>
        public string GetXmlElementValue(System.Xml.XmlElement _Element, string _Find, bool _IsDate)
        {
            string back = "";

            var xmlNodeList = _Element.GetElementsByTagName(_Find);

            if (xmlNodeList != null && xmlNodeList.Count > 0)
            {
                if (string.IsNullOrEmpty(xmlNodeList[0].InnerText) == false)
                {
                    back = xmlNodeList[0].InnerText;
                }
            }

            if (_IsDate == true)
            {
                DateTime dateTime;
                if (DateTime.TryParseExact(back, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime) == true)
                {
                    back = dateTime.ToString("dd.MM.yyyy");
                }

                // After the first format matches, the text contains dots and fails this second
                // parse. So at most one of the two conversions applies.
                if (DateTime.TryParseExact(back, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime) == true)
                {
                    back = dateTime.ToString("dd.MM.yyyy HH:mm:ss");
                }
            }

            return back;
        }

        /// <summary>
        /// Builds the framed reply for a classified message. Results get an ACK^R01, and sample
        /// queries get an ORR^O02 that carries patient data and analyzer settings. It returns false
        /// with an empty array whenever no reply can be built. Query failures are written to log
        /// files, not raised as events, so the analyzer simply receives no answer.
        /// </summary>
        private bool GetmerateMessageACK(ACK_Info _ACK_Info, out byte[] _MessageBytes)
        {
            _MessageBytes = new byte[0];

            if (_ACK_Info.MessageType == MessageType.Results)
            {
                // Segment entries are added with a null value and followed by their fields. The
                // order of the calls is the sequence the XML-to-HL7 conversion receives.
                var xmlDocument = HL7Converter.XmlCreator.CreateXMLDocument();

                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
                // For a query whose MSH.7 was empty, Date is the default value, so this field
                // holds 00010101000000.
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", _ACK_Info.Date.ToString("yyyyMMddHHmmss"));
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "ACK");
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "R01");
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", _ACK_Info.MessageControlID);
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", _ACK_Info.MessageProcessingID);
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", _ACK_Info.Version);
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", _ACK_Info.Encoding);
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSA", null);
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSA.1", "AA");
                // MSA.2 repeats the incoming message control ID from MSH.10, which ties this
                // acknowledgement to the message it answers.
                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSA.2", _ACK_Info.MessageControlID);

                var memoryStream = new MemoryStream();
                xmlDocument.Save(memoryStream);
                // The stream is rewound after the save, because the reader would otherwise start
                // at the end and return an empty string.
                memoryStream.Position = 0;

                var sRdr = new StreamReader(memoryStream);
                string xml = sRdr.ReadToEnd();
                sRdr.Close();

                string HL7 = HL7Converter.HL7Convert.XML_to_HL7(xml);
                byte[] bufHL7 = Encoding.UTF8.GetBytes(HL7);

                // One VT byte, the payload, then CR FS CR. A 100-byte payload gives a 104-byte
                // array with VT at index 0, payload at 1 to 100, and CR, FS, CR at 101 to 103,
                // which is the layout ParseMessage strips.
                byte[] back = new byte[1 + bufHL7.Length + 1 + 1 + 1];
                back[0] = VT;

                Array.Copy(bufHL7, 0, back, 1, bufHL7.Length);

                back[back.Length - 3] = CR;
                back[back.Length - 2] = FS;
                back[back.Length - 1] = CR;

                _MessageBytes = back;

                return true;
            }
            else if (_ACK_Info.MessageType == MessageType.SampleQuery)
            {
                try
                {
                    bool errorFound = false;

                    // посылаем событие запроса информации о контейнере по его номеру
                    string sampleId = _ACK_Info.SampleID;

                    // No handler is attached by the constructor, so without an outside subscriber
                    // the query cannot be served. The error is logged and the method ends with
                    // false.
                    if (OnOrderContainerRequest == null)
                    {
                        var buffError = Encoding.UTF8.GetBytes("Внутренняя ошибка: служба не отслеживает событие запроса информации о контейнере по его номеру");
                        Logger.SaveFile(moduleName, $"Message_ack_error_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref buffError);

                        errorFound = true;
                    }

                    OrderContainerInfo? orderContainerInfo = null;
                    string errorTxt;
                    // A handler that returns false is logged as a failed lookup. A handler that
                    // returns true with a null container skips the block below and ends with false
                    // without a log entry.
                    if (OnOrderContainerRequest != null && OnOrderContainerRequest.Invoke(sampleId, out orderContainerInfo, out errorTxt) == false)
                    {
                        var buffError = Encoding.UTF8.GetBytes($"Не удалось получить информацию о контейнере из БД");
                        Logger.SaveFile(moduleName, $"Message_ack_error_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref buffError);

                        errorFound = true;
                    }

                    if (errorFound == false && orderContainerInfo != null)
                    {
                        // проверка возраста пациента
                        int personAgeYears = DateTime.Now.Year - orderContainerInfo.PatientBirthdate.Year;
                        if (DateTime.Now < orderContainerInfo.PatientBirthdate.AddYears(personAgeYears))
                        {
                            personAgeYears--;
                        }

                        // Both totals are truncated. Unlike the year count, they are exact elapsed
                        // spans and feed the Day and Hour age bounds.
                        int personAgeDays = (int)(DateTime.Now - orderContainerInfo.PatientBirthdate).TotalDays;
                        int personAgeHours = (int)(DateTime.Now - orderContainerInfo.PatientBirthdate).TotalHours;

                        // ищем группу референсных значений
                        var refGroup = options.RefGroups.FindLast(x => (x.Sex == PersonSex.Any.ToString() || (orderContainerInfo.PatientSex == "M" && x.Sex == PersonSex.Male.ToString() || orderContainerInfo.PatientSex == "Ж" && x.Sex == PersonSex.Female.ToString())) && (x.AgeFrom.HasValue == false || string.IsNullOrEmpty(x.AgeFromUnits) == true || (x.AgeFromUnits == AgeUnits.Year.ToString() && personAgeYears >= x.AgeFrom.Value) || (x.AgeFromUnits == AgeUnits.Day.ToString() && personAgeDays >= x.AgeFrom.Value) || (x.AgeFromUnits == AgeUnits.Hour.ToString() && personAgeHours >= x.AgeFrom.Value)) && (x.AgeTill.HasValue == false || string.IsNullOrEmpty(x.AgeTillUnits) == true || (x.AgeTillUnits == AgeUnits.Year.ToString() && personAgeYears <= x.AgeTill.Value) || (x.AgeTillUnits == AgeUnits.Day.ToString() && personAgeDays <= x.AgeTill.Value) || (x.AgeTillUnits == AgeUnits.Hour.ToString() && personAgeHours <= x.AgeTill.Value)));

                        // With no matching group, no reply is built and the method ends with
                        // false.
                        if (refGroup == null)
                        {
                            var buffError = Encoding.UTF8.GetBytes("Не найдена группа референсных значений");
                            Logger.SaveFile(moduleName, $"Message_ack_error_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref buffError);
                        }
                        else
                        {
                            AnalyzerDriver_Hemotological_BC5380_Options.AnalizerTestMode? testMode = null;
                            // Product containers are tried in order. The first one whose ProdId,
                            // together with the order's BioId and ContId, matches a TestModes
                            // entry decides the mode, and Find returns the first such entry in the
                            // list.
                            foreach (var productContainer in orderContainerInfo.ProductContainers)
                            {
                                testMode = options.TestModes.Find(x => x.ProdId == productContainer.ProdId && x.BiomId == orderContainerInfo.BioId && x.ContId == orderContainerInfo.ContId);
                                if (testMode != null)
                                {
                                    break;
                                }
                            }

                            if (testMode == null)
                            {
                                var buffError = Encoding.UTF8.GetBytes("Не найден режим тестирования");
                                Logger.SaveFile(moduleName, $"Message_ack_error_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref buffError);

                            }
                            else
                            {
                                var xmlDocument = HL7Converter.XmlCreator.CreateXMLDocument();

                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", _ACK_Info.Date.ToString("yyyyMMddHHmmss"));
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "ORR");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "O02");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", _ACK_Info.MessageControlID);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", _ACK_Info.MessageProcessingID);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", _ACK_Info.Version);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", _ACK_Info.Encoding);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSA", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSA.1", "AA");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "MSA.2", _ACK_Info.MessageControlID);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PID", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PID.5.1", orderContainerInfo.PatientSName);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PID.5.2", orderContainerInfo.PatientName);
                                // The middle name part is added whenever it is not null, even when
                                // it is empty.
                                if (orderContainerInfo.PatientMName != null)
                                {
                                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PID.5.3", orderContainerInfo.PatientMName);
                                }
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PID.7", orderContainerInfo.PatientBirthdate.ToString("yyyyMMdd"));
                                // Any value other than M is sent as F, including Ж and any
                                // unexpected value.
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PID.8", orderContainerInfo.PatientSex == "M" ? "M" : "F");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PV1", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PV1.1", "1");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PV1.2.1", "nk");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PV1.2.3", "Bn4");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "PV1.19", "NewCharge");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "ORC", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "ORC.1", "AF");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "ORC.2", _ACK_Info.SampleID);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBR", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBR.1", "1");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBR.2", _ACK_Info.SampleID);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBR.6", orderContainerInfo.OrderDate.ToString("yyyyMMdd"));
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.1", "1");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.2", "IS");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.1", "08001");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.2", "Take Mode");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.3", "99MRC");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.5", testMode.TakeMode);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.11", "F");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.1", "2");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.2", "IS");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.1", "08002");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.2", "Blood Mode");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.3", "99MRC");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.5", testMode.BloodMode);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.11", "F");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.1", "3");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.2", "IS");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.1", "08003");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.2", "Test Mode");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.3", "99MRC");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.5", testMode.TestMode);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.11", "F");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.1", "4");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.2", "IS");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.1", "01002");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.2", "Ref Group");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.3", "99MRC");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.5", refGroup.Name);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.11", "F");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX", null);
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.1", "5");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.2", "NM");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.1", "30525-0");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.2", "Age");
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.3.3", "LN");
                                // Ages of one year or more are sent in years. A younger patient
                                // older than 27 hours is sent as 1 yr, and one of 27 hours or less
                                // as 1 hr. For example, a five-month-old has personAgeYears 0 and
                                // about 3600 hours, giving "1" and "yr".
                                if (personAgeYears > 0)
                                {
                                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.5", personAgeYears.ToString());
                                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.6", "yr");
                                }
                                else if (personAgeHours > 27)
                                {
                                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.5", "1");
                                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.6", "yr");
                                }
                                else
                                {
                                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.5", "1");
                                    HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.6", "hr");
                                }
                                HL7Converter.XmlCreator.AddToXmlDocument(xmlDocument, "OBX.11", "F");

                                var memoryStream = new MemoryStream();
                                xmlDocument.Save(memoryStream);
                                memoryStream.Position = 0;

                                var sRdr = new StreamReader(memoryStream);
                                string xml = sRdr.ReadToEnd();
                                sRdr.Close();

                                string HL7 = HL7Converter.HL7Convert.XML_to_HL7(xml);
                                byte[] bufHL7 = Encoding.UTF8.GetBytes(HL7);

                                byte[] back = new byte[1 + bufHL7.Length + 1 + 1 + 1];
                                back[0] = VT;

                                Array.Copy(bufHL7, 0, back, 1, bufHL7.Length);

                                back[back.Length - 3] = CR;
                                back[back.Length - 2] = FS;
                                back[back.Length - 1] = CR;

                                _MessageBytes = back;

                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    var buffException = Encoding.UTF8.GetBytes("Непредвиденная ошибка: " + ex.Message + "\r\n" + ex.StackTrace);
                    Logger.SaveFile(moduleName, $"Message_ack_error_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref buffException);
                }

                // Every query path that does not return a reply ends here, with _MessageBytes
                // still the empty array.
                return false;
            }
            else
            {
                // ReadCycle filters Unknown messages out before calling, so from there this branch
                // is not taken.
                var buffErrDiagnostic = Encoding.UTF8.GetBytes("Тип сообщения не определен");
                Logger.SaveFile(moduleName, $"Message_ack_diagnostic_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref buffErrDiagnostic);

                return false;
            }
        }

        public delegate void OnExceptionDelegate(Exception _Exception);
        public delegate void OnResultReceivedDelegate(AnalyzerDriver_Hemotological_BC5380_Results _Results);
        public delegate void OnExchangeMessageReceivedDelegate(byte[] _Message);

        /// <summary>
        /// Carries the fields a reply needs from ParseMessage to GetmerateMessageACK. A new
        /// instance is created for every message, with MessageType starting as Unknown and Date as
        /// the default DateTime.
        /// </summary>
        private class ACK_Info
        {
            public MessageType MessageType = MessageType.Unknown;
            public string MessageControlID = string.Empty;
            public string MessageProcessingID = string.Empty;
            public string Version = string.Empty;
            public string Encoding = string.Empty;
            public DateTime Date;
            public string MessageType_9_1 = string.Empty;
            public string MessageType_9_2 = string.Empty;
            public string SampleID = string.Empty;
        }

        /// <summary>
        /// Unknown means no reply is sent, Results means an acknowledgement, and SampleQuery means
        /// an order reply.
        /// </summary>
        private enum MessageType
        {
            Unknown,
            Results,
            SampleQuery
        }
    }
}
