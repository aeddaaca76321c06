/*
 * Receives blood count results as HL7 messages over TCP, framed as VT, body, CR, FS, CR, turns
 * each ORU^R01 message into a results object and answers it with an HL7 ACK. Start launches a
 * background thread that runs ReadCycle. ReadCycle keeps a TcpClient connected, reconnecting after
 * failures or after 20 seconds of silence, gathers incoming bytes into one message and hands it to
 * ParseMessage. ParseMessage converts the message to XML with HL7Converter, fills an ACK_Info and
 * a results object, and raises OnResultReceived. GenerateMessageACK turns that ACK_Info into the
 * reply, which ReadCycle writes back on the same stream. Stop clears IsStarted, interrupts the
 * thread, closes the socket and then blocks for 15 seconds, so tcpClient, networkStream and the
 * silence timestamp are used by both the read thread and Stop's caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using HL7Converter;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Hemotological_BC760
{
    /// <summary>
    /// OnResultReceived and OnExchangeMessageReceived are raised on the read thread created by
    /// Start, so their handlers run there and reading pauses while they run.
    /// </summary>
    internal class TcpConnector_BC760
    {
        /// <summary>
        /// STX may precede a frame, and when it arrives as a single byte the read loop skips it.
        /// </summary>
        private const byte STX = 0x02;
        private const byte ACK = 0x06;
        private const byte ETX = 0x03;
        private const byte ETB = 0x17;
        private const byte CR = 0x0D;
        private const byte LF = 0x0A;

        /// <summary>
        /// VT opens an HL7 frame and FS followed by CR closes it; ParseMessage strips both and
        /// GenerateMessageACK adds them back.
        /// </summary>
        private const byte VT = 0x0B;
        private const byte FS = 0x1C;
        private const byte EOT = 0x04;

        private string moduleName = string.Empty;

        /// <summary>
        /// While true, every parsed message, every ACK and a diagnostic note per message are saved
        /// through Logger in raw and Base64 form, and it forces ReadCycle's logging branch even for
        /// messages that parsed fine.
        /// </summary>
        private bool SaveAllMessages = true;

        /// <summary>
        /// Set on each successful connect and whenever bytes arrive; ConnectedToTcpServer closes
        /// the connection once this is more than the interval below in the past.
        /// </summary>
        private DateTime lastMessageReceivedDateTime = DateTime.MinValue;
        /// <summary>
        /// Seconds of silence allowed: with the last bytes at time t and a check at t+21s, t+20s is
        /// earlier than now, so the socket is closed and the next pass reconnects.
        /// </summary>
        private int withoutMessageReceivedSecondsMaxInterval = 20;

        private bool isStarted;
        /// <summary>
        /// Each event gets an empty handler here, so the class can call Invoke on them directly
        /// even when no outside code has subscribed.
        /// </summary>
        public TcpConnector_BC760(AnalyzerDriver_Hemotological_BC760_Options _Options, string _ModuleName)
        {
            moduleName = _ModuleName;
            options = _Options;

            OnException += new OnExceptionDelegate(TcpConnector_BC760_OnException);
            OnResultReceived += new OnResultReceivedDelegate(TcpConnector_BC760_OnResultReceived);
            OnExchangeMessageReceived += TcpConnector_BC760_OnExchangeMessageReceived;
        }

        private void TcpConnector_BC760_OnExchangeMessageReceived(byte[] _Message)
        {

        }

        private void TcpConnector_BC760_OnResultReceived(AnalyzerDriver_Hemotological_BC760_Results _Results)
        {

        }

        private void TcpConnector_BC760_OnException(Exception _Exception)
        {

        }

        /// <summary>
        /// While running, new options take effect only through a full restart, because
        /// ConnectToTcpServer reads IpAddress and Port only when it connects; Stop's pause makes
        /// this call block at least 15 seconds.
        /// </summary>
        public void SetOptions(AnalyzerDriver_Hemotological_BC760_Options _Options)
        {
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
        /// Returns true once the thread has started; connecting happens later on that thread, so
        /// true does not mean the socket is open. Calling it while already running stops first,
        /// including Stop's 15-second wait.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (isStarted)
                {
                    Stop();
                }

                IsStarted = true;

                treadReadCycle = new Thread(ReadCycle);
                treadReadCycle.Start();

                return true;
            }
            catch (Exception e)
            {
                IsStarted = false;

                LastException = new Exception("Ошибка открытия сокета: " + e.Message);

                return false;
            }
        }



        /// <summary>
        /// Clearing IsStarted first makes ReadCycle leave its loop at its next check and makes
        /// ConnectToTcpServer refuse to connect. Interrupt wakes the thread out of Thread.Sleep by
        /// raising ThreadInterruptedException on that thread, and closing the client makes a
        /// pending Read fail.
        /// </summary>
        public void Stop()
        {
            IsStarted = false;

            try
            {
                if (treadReadCycle != null)
                {
                    try
                    {
                        treadReadCycle.Interrupt();
                    }
                    catch (ThreadInterruptedException e)
                    {

                    }
                }

                DisconnectFromTcpServer();
            }
            catch (Exception e)
            {

            }

            // Blocks the caller for 15 seconds after closing, so a Start or SetOptions that
            // follows creates its new thread only after this wait.
            Thread.Sleep(15 * 1000);
        }

        /// <summary>
        /// Works as a watchdog: returns true while a client exists and bytes came within the
        /// interval, and otherwise closes and clears the client so ConnectToTcpServer builds a new
        /// one. The socket's own state is not tested.
        /// </summary>
        private bool ConnectedToTcpServer()
        {
            if (tcpClient == null) return false;

            bool result = true;
            if (lastMessageReceivedDateTime.AddSeconds(withoutMessageReceivedSecondsMaxInterval) < DateTime.Now)
            {
                tcpClient.Close();
                tcpClient = null;
                networkStream = null;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns true only with a connected client and its stream. On any failure it reports
        /// through OnException, discards the client and returns false, and ReadCycle retries after
        /// one second.
        /// </summary>
        private bool ConnectToTcpServer()
        {
            if (!IsStarted) return false;

            if (tcpClient == null)
            {
                tcpClient = new TcpClient();
                // With a one-second receive timeout, a Read that gets nothing for a second throws
                // IOException, which ReadCycle's inner catch treats as a dropped connection.
                tcpClient.ReceiveTimeout = 1 * 1000;
            }

            try
            {
                tcpClient.Connect(options.IpAddress, options.Port);

                if (tcpClient.Connected)
                {
                    if (networkStream == null)
                    {
                        networkStream = tcpClient.GetStream();
                    }

                    // Restarting the silence clock here gives a new connection the full interval
                    // before the watchdog closes it.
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
            catch (Exception e)
            {
                OnException.Invoke(e);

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
        /// Closes and forgets the client so the next ConnectToTcpServer starts from a new
        /// TcpClient; the result is true in every case.
        /// </summary>
        private bool DisconnectFromTcpServer()
        {
            if (tcpClient != null)
            {
                tcpClient.Close();
                tcpClient = null;
                networkStream = null;
            }

            return true;
        }

        /// <summary>
        /// Runs on the thread from Start until IsStarted is cleared, or until the stream is missing
        /// after the connect check. Each pass ensures a connection, gathers bytes into one message,
        /// then parses, logs and acknowledges it. An error in the read-and-reply part drops the
        /// connection; an error before that only pauses for a second.
        /// </summary>
        private void ReadCycle()
        {
            // Bytes are read in chunks of up to 1000 and appended to incomingMessage, so a message
            // can be longer than this buffer.
            byte[] readBuffer = new byte[1000];

            while (true)
            {
                // Starts empty on each pass; partial bytes from a pass that failed are dropped
                // along with the connection.
                byte[] incomingMessage = new byte[0];

                if (!IsStarted) break;

                try
                {
                    // Skips connecting while the watchdog still accepts the current client; when
                    // both the check and the connect fail, it waits a second and tries again.
                    if (!ConnectedToTcpServer() && !ConnectToTcpServer())
                    {
                        Thread.Sleep(1 * 1000);
                        continue;
                    }

                    // Ends the thread entirely, not just this pass, so reading resumes only after
                    // another Start.
                    if (networkStream == null) break;

                    try
                    {
                        // Reads until DataAvailable turns false; the 50 ms pause lets the rest of
                        // a frame arrive so one HL7 message is usually gathered whole, and a frame
                        // whose VT has come is read on until its FS, however long the gap.
                        while (networkStream.DataAvailable || Helpers.Hl7FrameIsOpen(incomingMessage))
                        {
                            int readCount = networkStream.Read(readBuffer, 0, readBuffer.Length);

                            // Each merge copies into a new array: 1200 bytes arriving as 1000 and
                            // then 200 produce arrays of 1000 and then 1200 bytes.
                            byte[] mergedBytes = new byte[incomingMessage.Length + readCount];
                            Array.Copy(incomingMessage, 0, mergedBytes, 0, incomingMessage.Length);
                            Array.Copy(readBuffer, 0, mergedBytes, incomingMessage.Length, readCount);

                            incomingMessage = mergedBytes;

                            Thread.Sleep(50);
                        }
                        if (incomingMessage.Length > 0)
                            lastMessageReceivedDateTime = DateTime.Now;

                        // Only an empty read consults the watchdog; if the watchdog closed the
                        // client, the next pass reconnects.
                        bool isConnected = true;
                        if (incomingMessage.Length == 0)
                        {
                            isConnected = ConnectedToTcpServer();
                        }

                        if (!isConnected) continue;

                        if (incomingMessage.Length == 0)
                        {
                            Thread.Sleep(100);
                            continue;
                        }

                        // A lone STX byte counts as traffic for the watchdog but is not parsed,
                        // logged or acknowledged.
                        if (incomingMessage.Length == 1 && incomingMessage[0] == TcpConnector_BC760.STX)
                        {
                            lastMessageReceivedDateTime = DateTime.Now;

                            Thread.Sleep(100);
                            continue;
                        }

                        ACK_Info incomingAcknowledgement;
                        // ParseMessage runs first for every message, so incomingAcknowledgement is
                        // assigned. The raw bytes are saved when parsing failed, when the type is
                        // Unknown, or when SaveAllMessages is set.
                        if (!ParseMessage(ref incomingMessage, out incomingAcknowledgement) || incomingAcknowledgement.MessageType == MessageType.Unknown || SaveAllMessages)
                        {
                            Logger.SaveFile(moduleName, "Message_request_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref incomingMessage);

                            // Replaces incomingMessage with its Base64 text, so the second file
                            // holds the same bytes in Base64; the raw array is not used after this
                            // point.
                            incomingMessage = Encoding.UTF8.GetBytes(Convert.ToBase64String(incomingMessage));

                            Logger.SaveFile(moduleName, "Message_request_base64_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref incomingMessage);
                        }

                        List<byte[]> outgoingMessages;
                        // This choice rests on MessageType alone, not on ParseMessage's return
                        // value, so a message marked Results before a later exception in
                        // ParseMessage is still acknowledged.
                        if (incomingAcknowledgement.MessageType != MessageType.Unknown && GenerateMessageACK(incomingAcknowledgement, out outgoingMessages))
                        {
                            for (int i = 0; i < outgoingMessages.Count; i++)
                            {
                                byte[] outgoingMessage = outgoingMessages[i];

                                // Recovers the IDs GenerateMessageACK just used: with the counter
                                // at 5 before the call, the ACK gets 5 and the counter becomes 6,
                                // so 6 - 1 + 0 gives 5 for the log name.
                                int MessageID = MessageResponse_ID - outgoingMessages.Count + i;

                                networkStream.Write(outgoingMessage, 0, outgoingMessage.Length);
                                if (SaveAllMessages)
                                {
                                    Logger.SaveFile(moduleName, $"Message_ack_{MessageID}_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref outgoingMessage);

                                    outgoingMessage = Encoding.UTF8.GetBytes(Convert.ToBase64String(outgoingMessage));

                                    Logger.SaveFile(moduleName, $"Message_ack_{MessageID}_base64_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref outgoingMessage);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure while reading, parsing or writing drops the connection; the
                        // next pass reconnects and the unfinished message is lost.
                        OnException.Invoke(e);

                        DisconnectFromTcpServer();
                    }

                    Thread.Sleep(100);
                }
                catch (Exception e)
                {
                    // Errors outside the read-and-reply block, such as a
                    // ThreadInterruptedException raised in Sleep by Stop, are reported, then
                    // followed by a one-second pause before IsStarted is checked again.
                    OnException.Invoke(e);

                    Thread.Sleep(1 * 1000);
                }
            }
        }

        /// <summary>
        /// Unknown covers every message that gets no ACK: input too short, a type other than
        /// ORU^R01, or an ORU^R01 with no recognised OBX parameter.
        /// </summary>
        private enum MessageType
        {
            Unknown,
            Results,
        }


        /// <summary>
        /// Returns false when the input is 4 bytes or shorter, or when conversion or extraction
        /// throws. A well-formed message of another type returns true with MessageType Unknown. For
        /// results it fills the ACK fields from MSH and raises OnResultReceived before returning.
        /// </summary>
        private bool ParseMessage(ref byte[] _Message, out ACK_Info _ACK_Info)
        {
            _ACK_Info = new ACK_Info();

            // Every input is reported raw before any check, including input that will fail to
            // parse.
            OnExchangeMessageReceived.Invoke(_Message);

            string? message = null;
            // The length test also keeps the index checks below in range, since _Message[1] and
            // _Message[messageEndIndex - 2] exist for any length above 4.
            if (_Message.Length > 4)
            {
                int messageStartIndex = 0;
                int messageEndIndex = _Message.Length - 1;

                if (_Message[0] == VT) messageStartIndex = 1;
                // A frame preceded by STX starts two bytes in; an array starting with VT starts
                // one byte in.
                if (_Message[0] == STX && _Message[1] == VT) messageStartIndex = 2;

                // A trailing CR FS CR loses only FS and the last CR: for a 100-byte frame the end
                // index goes from 99 to 97, keeping the CR that ends the last segment. Without
                // this exact ending, every byte up to the end is kept.
                if (
                        _Message[messageEndIndex] == TcpConnector_BC760.CR &&
                        _Message[messageEndIndex - 1] == TcpConnector_BC760.FS &&
                        _Message[messageEndIndex - 2] == TcpConnector_BC760.CR
                    )
                {
                    messageEndIndex -= 2;
                }

                byte[] messageBytes = new byte[messageEndIndex - messageStartIndex + 1];
                Array.Copy(_Message, messageStartIndex, messageBytes, 0, messageBytes.Length);
                message = Encoding.UTF8.GetString(messageBytes);
            }

            if (message == null)
            {
                _ACK_Info.MessageType = MessageType.Unknown;

                return false;
            }

            try
            {
                AnalyzerDriver_Hemotological_BC760_Results results;

                bool unknown = false;

                // The HL7 text is read through HL7Converter's XML form, so each field below is
                // looked up by element names such as MSH.9.1 or OBX.5.
                string? message_Hl7vml = HL7Converter.HL7Convert.HL7_to_XML(message, "UTF-8");

                XmlDocument document = new XmlDocument();
                document.LoadXml(message_Hl7vml);

                XmlElement? rootElement = null;
                
                XmlNodeList rootElementNodes = document.GetElementsByTagName("HL7Message");
                if (rootElementNodes.Count > 0)
                    rootElement = (XmlElement)rootElementNodes[0];

                if (rootElement == null) { throw new Exception(@"Не найден корневой элемент 'root_element'"); }

                _ACK_Info.MessageType_9_1 = GetXmlElementValue(rootElement, @"MSH.9.1", false);
                _ACK_Info.MessageType_9_2 = GetXmlElementValue(rootElement, @"MSH.9.2", false);

                // Only ORU^R01 goes further; any other type returns true as Unknown, so ReadCycle
                // logs it and sends no ACK.
                if (!(_ACK_Info.MessageType_9_1 == "ORU" && _ACK_Info.MessageType_9_2 == "R01"))
                {
                    _ACK_Info.MessageType = MessageType.Unknown;

                    return true;
                }

                results = new AnalyzerDriver_Hemotological_BC760_Results();

                // GetXmlElementValue with _IsDate turns MSH.7 into "dd.MM.yyyy HH:mm:ss" or, when
                // date-only, "dd.MM.yyyy"; other HL7 forms stay as sent. A value in none of them
                // makes ParseExact throw, and the whole message falls into the catch below.
                string mshDate = GetXmlElementValue(rootElement, @"MSH.7", true);
                if (!string.IsNullOrEmpty(mshDate))
                {
                    _ACK_Info.Date = Helpers.ParseHl7Date(mshDate);

                    results.DATETIME = _ACK_Info.Date;
                }

                results.BARCODE = GetXmlElementValue(rootElement, @"OBR.3", false);
                string patientFamilyName = GetXmlElementValue(rootElement, @"PID.5.1", false);
                string patientGivenName = GetXmlElementValue(rootElement, @"PID.5.2", false);
                string patientMiddleName = GetXmlElementValue(rootElement, @"PID.5.3", false);

                // Builds the family name plus initials: family FAM, given GIVEN and middle MID
                // give "FAM G. M.", and with no given name but a middle one, "FAM M.";
                // BARCODE_PATIENT then reads "<OBR.3> - FAM G. M.".
                results.PATIENT = patientFamilyName;
                if (!string.IsNullOrEmpty(patientGivenName))
                {
                    results.PATIENT += " " + patientGivenName.Substring(0, 1) + ".";
                }
                if (!string.IsNullOrEmpty(patientMiddleName))
                {
                    results.PATIENT += " " + patientMiddleName.Substring(0, 1) + ".";
                }
                results.BARCODE_PATIENT = results.BARCODE + " - " + results.PATIENT;

                int payloadCounter = 0;
                // Searches the whole document for OBX segments; each one needs both an OBX.3.2
                // code and an OBX.5 value, and the first of each inside the segment is used.
                foreach (XmlNode obx in document.GetElementsByTagName("OBX"))
                {
                    XmlElement obxElement = (XmlElement)obx;

                    XmlNodeList obx_3_2 = obxElement.GetElementsByTagName("OBX.3.2");
                    if (obx_3_2 != null && obx_3_2.Count > 0)
                    {
                        XmlElement obx_3_2_Element = (XmlElement)obx_3_2[0];

                        XmlNodeList obx_5 = obxElement.GetElementsByTagName("OBX.5");
                        if (obx_5 != null && obx_5.Count > 0)
                        {
                            XmlElement obx_5_Element = (XmlElement)obx_5[0];

                            string payloadParameter = obx_3_2_Element.InnerText;
                            string payloadResult = obx_5_Element.InnerText;

                            // Only the codes listed here count. An unlisted code is skipped, and a
                            // code seen twice overwrites the earlier value and counts twice.
                            // Values are stored as text without conversion.
                            if (payloadParameter == "WBC") { payloadCounter++; results.WBC = payloadResult; }
                            else if (payloadParameter == "LYM#") { payloadCounter++; results.LYM = payloadResult; }
                            else if (payloadParameter == "LYM%") { payloadCounter++; results.LYM_PROC = payloadResult; }
                            else if (payloadParameter == "RBC") { payloadCounter++; results.RBC = payloadResult; }
                            else if (payloadParameter == "HGB") { payloadCounter++; results.HGB = payloadResult; }
                            else if (payloadParameter == "MCV") { payloadCounter++; results.MCV = payloadResult; }
                            else if (payloadParameter == "MCH") { payloadCounter++; results.MCH = payloadResult; }
                            else if (payloadParameter == "MCHC") { payloadCounter++; results.MCHC = payloadResult; }
                            else if (payloadParameter == "RDW-CV") { payloadCounter++; results.RDW_CV = payloadResult; }
                            else if (payloadParameter == "RDW-SD") { payloadCounter++; results.RDW_SD = payloadResult; }
                            else if (payloadParameter == "HCT") { payloadCounter++; results.HCT = payloadResult; }
                            else if (payloadParameter == "PLT") { payloadCounter++; results.PLT = payloadResult; }
                            else if (payloadParameter == "MPV") { payloadCounter++; results.MPV = payloadResult; }
                            else if (payloadParameter == "PDW") { payloadCounter++; results.PDW = payloadResult; }
                            else if (payloadParameter == "PCT") { payloadCounter++; results.PCT = payloadResult; }
                            else if (payloadParameter == "MID#") { payloadCounter++; results.MID = payloadResult; }
                            else if (payloadParameter == "MID%") { payloadCounter++; results.MID_PROC = payloadResult; }
                            else if (payloadParameter == "GRAN#") { payloadCounter++; results.GRAN = payloadResult; }
                            else if (payloadParameter == "GRAN%") { payloadCounter++; results.GRAN_PROC = payloadResult; }
                            else if (payloadParameter == "PLCC") { payloadCounter++; results.PLCC = payloadResult; }
                            else if (payloadParameter == "PLCR") { payloadCounter++; results.PLCR = payloadResult; }
                            else if (payloadParameter == "NEU#") { payloadCounter++; results.NEU = payloadResult; }
                            else if (payloadParameter == "NEU%") { payloadCounter++; results.NEU_PROC = payloadResult; }
                            else if (payloadParameter == "MON#") { payloadCounter++; results.MON = payloadResult; }
                            else if (payloadParameter == "MON%") { payloadCounter++; results.MON_PROC = payloadResult; }
                            else if (payloadParameter == "EOS#") { payloadCounter++; results.EOS = payloadResult; }
                            else if (payloadParameter == "EOS%") { payloadCounter++; results.EOS_PROC = payloadResult; }
                            else if (payloadParameter == "BAS#") { payloadCounter++; results.BAS = payloadResult; }
                            else if (payloadParameter == "BAS%") { payloadCounter++; results.BAS_PROC = payloadResult; }
                            else if (payloadParameter == "IPF") { payloadCounter++; results.IPF = payloadResult; }
                            else if (payloadParameter == "NRBC#") { payloadCounter++; results.NRBC = payloadResult; }
                            else if (payloadParameter == "NRBC%") { payloadCounter++; results.NRBC_PROC = payloadResult; }
                            else if (payloadParameter == "PLT-H") { payloadCounter++; results.PLT_H = payloadResult; }
                            else if (payloadParameter == "PLT-I") { payloadCounter++; results.PLT_I = payloadResult; }
                            else if (payloadParameter == "ESR") { payloadCounter++; results.ESR = payloadResult; }
                        }
                    }
                }

                // At least one recognised parameter makes the message Results; with none it stays
                // Unknown, and its XML form is saved below for inspection.
                if (payloadCounter > 0)
                {
                    _ACK_Info.MessageType = MessageType.Results;
                }
                if (payloadCounter == 0) unknown = true;

                if (unknown)
                {
                    byte[] fullMessage = _Message;

                    MemoryStream memoryStream = new MemoryStream();
                    document.Save(memoryStream);
                    memoryStream.Position = 0;

                    fullMessage = memoryStream.ToArray();

                    Logger.SaveFile(moduleName, $"Message_unknown_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss")}.txt", ref fullMessage);

                }

                XmlNodeList xmlNodeList;

                // These fields are searched across the whole document and the first match is
                // taken, to be echoed back in the ACK.
                xmlNodeList = document.GetElementsByTagName("MSH.10");
                if (xmlNodeList != null && xmlNodeList.Count > 0) _ACK_Info.MessageControlID = xmlNodeList[0].InnerText;

                xmlNodeList = document.GetElementsByTagName("MSH.11");
                if (xmlNodeList != null && xmlNodeList.Count > 0) _ACK_Info.MessageProcessingID = xmlNodeList[0].InnerText;

                xmlNodeList = document.GetElementsByTagName("MSH.12");
                if (xmlNodeList != null && xmlNodeList.Count > 0) _ACK_Info.Version = xmlNodeList[0].InnerText;

                xmlNodeList = document.GetElementsByTagName("MSH.18");
                if (xmlNodeList != null && xmlNodeList.Count > 0) _ACK_Info.Encoding = xmlNodeList[0].InnerText;

                // Sets the ACK date from results, which holds the parsed MSH.7 when one was
                // present.
                _ACK_Info.Date = results.DATETIME;

                // Handlers run inside this try, so an exception they throw makes ParseMessage
                // report it and return false while MessageType stays Results.
                if (_ACK_Info.MessageType == MessageType.Results) OnResultReceived.Invoke(results); 
            }
            catch (Exception e)
            {
                OnException.Invoke(e);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds one ACK, only for Results, and returns it as a one-element list. For anything
        /// else, or on any exception, it returns false with an empty list. Errors here are written
        /// to a file rather than raised through OnException.
        /// </summary>
        private bool GenerateMessageACK(ACK_Info _ACK_Info, out List<byte[]> _MessageBytes)
        {
            _MessageBytes = new();

            try
            {
                if (_ACK_Info.MessageType == MessageType.Results)
                {
                    if (SaveAllMessages)
                    {
                        byte[] ackMessage = Encoding.UTF8.GetBytes($"Сообщение определено как результаты по образцу");
                        Logger.SaveFile(moduleName, $"Message_ack_diagnostic_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref ackMessage);
                    }

                    // The atomic increment reserves one ID per ACK. The counter is static, so every
                    // instance shares one sequence that restarts at 1 with the process.
                    int currentMessageResponse_ID = Interlocked.Increment(ref MessageResponse_ID) - 1;

                    XmlDocument document = HL7Converter.XmlCreator.CreateXMLDocument();

                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH", null);
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.1", @"|");
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.2", @"^~\&");
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.3", @"LIS");
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.4", @"NorbeZa");
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.5", @"BC760");
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.6", @"Mindray");
                    // The ACK carries the incoming message's date, not the current time, written
                    // back in HL7's compact form.
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.7", _ACK_Info.Date.ToString("yyyyMMddHHmmss"));
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.9.1", @"ACK");
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.9.2", @"R01");
                    // MSH.10 gets the newly reserved ID while MSA.2 echoes the incoming MSH.10,
                    // which ties the ACK to the message it accepts; MSH.11, MSH.12 and MSH.18
                    // repeat the sender's values.
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.10", currentMessageResponse_ID.ToString());
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.11", _ACK_Info.MessageProcessingID);
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.12", _ACK_Info.Version);
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSH.18", _ACK_Info.Encoding);
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSA", null);
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSA.1", @"AA");
                    HL7Converter.XmlCreator.AddToXmlDocument(document, @"MSA.2", _ACK_Info.MessageControlID);

                    MemoryStream memoryStream = new MemoryStream();
                    document.Save(memoryStream);
                    memoryStream.Position = 0;

                    // The saved XML is read back as text because XML_to_HL7 takes a string.
                    StreamReader streamReader = new StreamReader(memoryStream);
                    string xmlString = streamReader.ReadToEnd();
                    streamReader.Close();

                    string? hl7Message = HL7Converter.HL7Convert.XML_to_HL7(xmlString);
                    byte[] hl7MessageBytesInner = System.Text.Encoding.UTF8.GetBytes(hl7Message);

                    // The size is the body plus four framing bytes: a 100-byte body gives 104
                    // bytes, with VT at 0, the body at 1 to 100, and CR, FS, CR at 101 to 103.
                    byte[] hl7MessageBytes = new byte[1 + hl7MessageBytesInner.Length + 1 + 1 + 1];

                    hl7MessageBytes[0] = VT;
                    Array.Copy(hl7MessageBytesInner, 0, hl7MessageBytes, 1, hl7MessageBytesInner.Length);
                    hl7MessageBytes[hl7MessageBytes.Length - 3] = CR;
                    hl7MessageBytes[hl7MessageBytes.Length - 2] = FS;
                    hl7MessageBytes[hl7MessageBytes.Length - 1] = CR;

                    _MessageBytes.Add(hl7MessageBytes);

                    return true;
                }
                else if (SaveAllMessages)
                {
                    byte[] ackMessage = Encoding.UTF8.GetBytes($"Тип сообщения не определен");
                    Logger.SaveFile(moduleName, $"Message_ack_diagnostic_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref ackMessage);
                }

                return false;
            }
            catch (Exception e)
            {
                byte[] ackError = Encoding.UTF8.GetBytes($"Непредвиденная ошибка: {e.Message}\r\n{e.StackTrace}");
                Logger.SaveFile(moduleName, $"Message_ack_error_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref ackError);

                return false;
            }
        }

        /// <summary>
        /// Returns the text of the first matching descendant, or empty when there is none or its
        /// text is empty. In date mode a valid 8-digit value matches the first pattern and a
        /// 14-digit one the second; the second test sees text the first already reformatted, which
        /// no longer fits, so at most one conversion applies.
        /// </summary>
        public string GetXmlElementValue(XmlElement _Element, string _Find, bool _IsDate)
        {
            string result = string.Empty;

            XmlNodeList xmlNodeList = _Element.GetElementsByTagName(_Find);
            if (xmlNodeList != null && xmlNodeList.Count > 0 && !string.IsNullOrEmpty(xmlNodeList[0].InnerText))
            {
                result = xmlNodeList[0].InnerText;
            }

            if (_IsDate)
            {
                DateTime resultDateTime;
                if (DateTime.TryParseExact(result, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out resultDateTime))
                {
                    result = resultDateTime.ToString("dd.MM.yyyy");
                }
                if (DateTime.TryParseExact(result, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out resultDateTime))
                {
                    result = resultDateTime.ToString("dd.MM.yyyy HH:mm:ss");
                }
            }

            return result;
        }

        /// <summary>
        /// Carries what ParseMessage learns to ReadCycle and GenerateMessageACK; its defaults,
        /// Unknown and empty strings, are what a message that fails early leaves behind.
        /// </summary>
        private class ACK_Info
        {
            public DateTime Date = new DateTime();
            public MessageType MessageType = MessageType.Unknown;

            public string MessageControlID = string.Empty;
            public string MessageProcessingID = string.Empty;
            public string MessageType_9_1 = string.Empty;
            public string MessageType_9_2 = string.Empty;
            public string Version = string.Empty;
            public string Encoding = string.Empty;
        }

        public delegate void OnExceptionDelegate(Exception _Exception);
        public event OnExceptionDelegate? OnException;

        public delegate void OnResultReceivedDelegate(AnalyzerDriver_Hemotological_BC760_Results _Results);
        public event OnResultReceivedDelegate? OnResultReceived;

        public delegate void OnExchangeMessageReceivedDelegate(byte[] _Message);
        public event OnExchangeMessageReceivedDelegate? OnExchangeMessageReceived;

        public bool IsStarted { get => isStarted; private set => isStarted = value; }
        /// <summary>
        /// The getter never returns null and gives a generic exception before any error is stored.
        /// The setter raises OnException only when the message differs from the stored one, so a
        /// Start that keeps failing the same way reports once.
        /// </summary>
        public Exception LastException
        {
            get
            {
                return lastException ?? new Exception("Неизвестная ошибка");
            }
            set
            {
                if (lastException == null || lastException.Message != value.Message)
                {
                    OnException.Invoke(value);
                }
                lastException = value;
            }
        }

        private NetworkStream? networkStream;
        private AnalyzerDriver_Hemotological_BC760_Options options;
        private Exception? lastException;
        private System.Net.Sockets.TcpClient? tcpClient;

        private Thread? treadReadCycle;

        private static int MessageResponse_ID = 0x01;
    }
}
