/*
 * Runs a TCP server that takes HL7 messages from one connected client at a time, logs them and
 * writes HL7 replies back on the same connection. Start opens the listener and starts one reader
 * thread running ReadCycle, which collects each incoming frame and passes it to ParseMessage.
 * ParseMessage converts the HL7 text to XML, records in an ACK_Info the header fields a reply must
 * echo, and raises OnResultReceived when recognized test results are present. GenerateMessageACK
 * turns that ACK_Info into zero, one or two framed replies, and ReadCycle writes them in order.
 * Stop clears IsStarted before stopping the listener, so the reader thread exits without reporting
 * the socket error this causes.
 */
using HL7Converter;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace SimplexAnalyzerDriver_Biochemical_EOS_BRAVO
{
    /// <summary>
    /// Instances share only MessageResponse_ID, which is static, so reply IDs are numbered across
    /// all instances. Each instance owns one listener and one reader thread at a time, and Start
    /// replaces both after stopping the old ones.
    /// </summary>
    internal class TcpListener_EOS_BRAVO
    {

        #region Constants

        /// <summary>
        /// Framing bytes. A frame accepted or sent here is VT, then the HL7 text, then CR FS CR.
        /// ParseMessage strips this framing and GenerateMessageACK adds it.
        /// </summary>
        private const Byte STX = 0x2;
        private const Byte ACK = 0x6;
        private const Byte ETX = 0x3;
        private const Byte ETB = 0x17;
        private const Byte CR = 0x0D;
        private const Byte LF = 0x0A;
        private const Byte VT = 0x0b;
        private const Byte FS = 0x1c;
        private const Byte EOT = 0x04;

        #endregion

        #region Fields

        /// <summary>
        /// Read by the reader thread at the top of every accept cycle and in its catch block. Stop
        /// clears it first, so the thread leaves its loop without reporting shutdown errors.
        /// </summary>
        private Boolean isStarted = false;
        private AnalyzerDriver_Biochemical_EOS_BRAVO_Options options;
        private Exception lastException;
        private TcpListener tcpListener;
        private Thread treadReadCycle;
        /// <summary>
        /// Next control ID for outgoing replies, shared by all instances. GenerateMessageACK takes
        /// Interlocked.Increment(...) - 1, which is the value before the increment, so the first
        /// reply carries ID 1, the next one 2, and so on.
        /// </summary>
        private static int MessageResponse_ID = 1;

        #endregion

        #region Properties

        /// <summary>
        /// Public read, private write. Start and Stop are the only writers.
        /// </summary>
        public Boolean IsStarted
        {
            get { return isStarted; }
            private set { isStarted = value; }
        }

        /// <summary>
        /// Never returns null. When no error has been recorded, a new generic exception is
        /// returned.
        /// </summary>
        public Exception LastException
        {
            get { return lastException ?? new Exception("Неизвестная ошибка"); }
            set
            {
                // OnException is raised only when the message text differs from the previous one,
                // so a read error that repeats on every accept attempt is reported once.
                // lastException is updated either way.
                if (lastException == null || lastException.Message != value.Message) OnException.Invoke(value);
                lastException = value;
            }
        }

        #endregion

        #region Events

        public delegate void OnExceptionDelegate(Exception _Exception);
        /// <summary>
        /// Raised from the LastException setter and from ParseMessage's catch block, on whichever
        /// thread hit the error: the caller of Start, or the reader thread.
        /// </summary>
        public event OnExceptionDelegate OnException;

        public delegate void OnResultReceivedDelegate(AnalyzerDriver_Biochemical_EOS_BRAVO_Results _Results);
        /// <summary>
        /// Raised by ParseMessage on the reader thread, and only when at least one OBX test code
        /// was recognized. The acknowledgment is built and sent only after the subscribers return.
        /// </summary>
        public event OnResultReceivedDelegate OnResultReceived;

        public delegate void OnExchangeMessageReceivedDelegate(Byte[] _Message);
        /// <summary>
        /// Receives the complete collected bytes, framing included, before any parsing takes place.
        /// </summary>
        public event OnExchangeMessageReceivedDelegate OnExchangeMessageReceived;

        /// <summary>
        /// Asked for the order data of a sample when a sample query arrives. With no subscriber,
        /// the query is answered with QAK.2 NF and no data message is sent. With several
        /// subscribers, only the last one's return value and out arguments take effect.
        /// </summary>
        public event AnalyzerDriver_Base.OrderContainerRequestDelegate OnOrderContainerRequest;

        #endregion

        #region Public methods

        /// <summary>
        /// Passed as the module argument to every Logger.SaveFile call.
        /// </summary>
        private String moduleName = String.Empty;

        /// <summary>
        /// When true, ReadCycle logs every received message and every reply it sends, and
        /// GenerateMessageACK logs how each message was classified. It starts true, and nothing in
        /// this class assigns it afterwards.
        /// </summary>
        private Boolean SaveAllMessages = true;

        public TcpListener_EOS_BRAVO(AnalyzerDriver_Biochemical_EOS_BRAVO_Options _Options, String _ModuleName)
        {
            moduleName = _ModuleName;

            options = _Options;
            // The empty handlers attached here mean that OnException, OnResultReceived and
            // OnExchangeMessageReceived always have a subscriber when ParseMessage and the
            // LastException setter invoke them directly.
            OnException += TcpListener_EOS_BRAVO_OnException;
            OnResultReceived += TcpListener_EOS_BRAVO_OnResultReceived;
            OnExchangeMessageReceived += TcpListener_EOS_BRAVO_OnExchangeMessageReceived;
        }

        private void TcpListener_EOS_BRAVO_OnExchangeMessageReceived(Byte[] _Message)
        {

        }

        private void TcpListener_EOS_BRAVO_OnResultReceived(AnalyzerDriver_Biochemical_EOS_BRAVO_Results _Results)
        {

        }

        private void TcpListener_EOS_BRAVO_OnException(Exception _Exception)
        {

        }

        /// <summary>
        /// Start reads the address and port, and GenerateMessageACK reads the rate and test-code
        /// lists. On a running listener the options are swapped between Stop and Start, so the new
        /// listener binds to the new endpoint. The call then blocks for Stop's five-second pause.
        /// </summary>
        public void SetOptions(AnalyzerDriver_Biochemical_EOS_BRAVO_Options _Options)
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

        public Boolean Start()
        {
            try
            {
                // Restarting a running listener goes through Stop, including its five-second
                // pause.
                if (IsStarted) Stop();

                // Set before the thread starts, because ReadCycle returns at once when it finds
                // IsStarted false.
                IsStarted = true;

                // IPAddress.Parse throws for a malformed address, and the catch below turns that
                // into a false return.
                IPAddress ipAddress = IPAddress.Parse(options.IpAddress);

                tcpListener = new TcpListener(ipAddress, options.Port);
                // A backlog of 1 means at most one pending connection waits while the reader
                // thread is busy with the current client.
                tcpListener.Start(1);

                // A single foreground thread serves all connections in turn. It runs until it sees
                // IsStarted cleared.
                treadReadCycle = new Thread(new ThreadStart(ReadCycle));
                treadReadCycle.Start();

                return true;
            }
            catch (Exception ex)
            {
                IsStarted = false;
                // Goes through the LastException setter, which raises OnException unless this same
                // message was the last one reported.
                LastException = new Exception("Ошибка открытия сокета: " + ex.Message);

                return false;
            }
        }

        /// <summary>
        /// The order matters. IsStarted is cleared before the listener is stopped, so the exception
        /// that AcceptTcpClient throws once its listener stops reaches ReadCycle's catch with
        /// isStarted already false and is not reported.
        /// </summary>
        public void Stop()
        {
            IsStarted = false;

            try
            {
                if (tcpListener != null) tcpListener.Stop();
                if (treadReadCycle != null)
                {
                    try
                    {
                        // Interrupt wakes the reader thread from any of its Thread.Sleep calls.
                        // The resulting ThreadInterruptedException lands in ReadCycle's catch,
                        // which closes the client. If the thread is not blocked at that moment,
                        // the interrupt takes effect the next time it sleeps.
                        treadReadCycle.Interrupt();
                    }
                    catch (ThreadInterruptedException) { }
                }
            }
            catch (Exception) { }

            // Runs whether or not anything was started, and does not join the thread. The caller
            // is blocked for 5 s, which gives the reader thread time to reach its exit check.
            Thread.Sleep(5000);            
        }

        #endregion

        #region Socket readers

        // Поток чтения данных из сокета
        private void ReadCycle()
        {
            // Reused for every Read. Each read copies at most 1000 bytes into it, and those bytes
            // are then appended to the message buffer.
            Byte[] BytesBuffer = new Byte[1000];
            // Start always creates the listener before it starts this thread.
            if (tcpListener == null) return;

            while (true)
            {
                // Checked once per accepted connection. A client that stays connected keeps the
                // thread in the inner loop until it disconnects, a read times out or an exception
                // occurs.
                if (!IsStarted) break;

                TcpClient client = null;
                try
                {
                    Byte[] TempBuffer_1;
                    Byte[] TempBuffer_2;

                    // Blocks until a client connects. Throws once Stop has stopped the listener.
                    client = tcpListener.AcceptTcpClient();
                    // A Read that gets no data for 15 s throws, and the catch block then ends this
                    // connection. Reads happen only while data is available or a frame is still
                    // open, so in practice this limits how long the thread waits on an unfinished
                    // frame.
                    client.ReceiveTimeout = 15000;
                    client.ReceiveBufferSize = 1000;
                    NetworkStream stream = client.GetStream();

                    Boolean socketIsConnected = true;
                    while (socketIsConnected)
                    {
                        // The message buffer is reset on every pass of the loop. A message is
                        // whatever arrived before DataAvailable went false; one whose VT has come
                        // is read on until its FS, even across a longer pause.
                        TempBuffer_1 = new Byte[0];

                        // Polling interval. A pass that finds nothing to read also sleeps 100 ms
                        // further down, about 150 ms per idle pass in total.
                        Thread.Sleep(50);

                        while (stream.DataAvailable || Helpers.Hl7FrameIsOpen(TempBuffer_1))
                        {
                            // Reads up to 1000 bytes. Count is the number actually read, and only
                            // those bytes are appended.
                            Int32 Count = stream.Read(BytesBuffer, 0, BytesBuffer.Length);

                            // Grows the message by copying the old bytes and the new chunk into a
                            // fresh array. For example, 1000 collected bytes plus a 250-byte read
                            // give a 1250-byte buffer.
                            TempBuffer_2 = new Byte[TempBuffer_1.Length + Count];
                            Array.Copy(TempBuffer_1, 0, TempBuffer_2, 0, TempBuffer_1.Length);
                            Array.Copy(BytesBuffer, 0, TempBuffer_2, TempBuffer_1.Length, Count);
                            TempBuffer_1 = TempBuffer_2;

                            // This pause lets more of the message arrive before DataAvailable is
                            // tested again, so a message sent in several TCP segments is collected
                            // as one.
                            Thread.Sleep(50);
                        }
                        Boolean isConnected = true;
                        // The connection is probed only when nothing arrived. A pass that
                        // collected bytes is treated as still connected.
                        if (TempBuffer_1.Length == 0) isConnected = ClientIsConnected(client);

                        if (!isConnected)
                        {
                            socketIsConnected = false;
                        }
                        else if (TempBuffer_1.Length == 0)
                        {
                            // Idle but connected: wait, then poll again.
                            Thread.Sleep(100);
                        }
                        else
                        {
                            ACK_Info aCK_Info;
                            // ParseMessage always assigns aCK_Info, even when it returns false, so
                            // the type check is valid on both sides of the OR. The raw bytes are
                            // logged when parsing fails, when the type is unrecognized, or
                            // whenever SaveAllMessages is set.
                            if (!ParseMessage(ref TempBuffer_1, out aCK_Info) || aCK_Info.MessageType == MessageType.Unknown || SaveAllMessages)
                            {
                                Byte[] fileContent = TempBuffer_1;
                                // Two files per message: the raw bytes, then the same bytes as
                                // Base64 text, which keeps the control bytes in printable form.
                                // Each name takes its own timestamp, so the two names can differ
                                // by a millisecond.
                                Logger.SaveFile(moduleName, "Message_request_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref fileContent);
                                fileContent = Encoding.UTF8.GetBytes(Convert.ToBase64String(fileContent));
                                Logger.SaveFile(moduleName, "Message_request_base64_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref fileContent);
                            }

                            List<Byte[]> TempBuffer_3;
                            // Only recognized types are answered. An acknowledgment from the peer
                            // yields an empty list, so nothing is written back. When
                            // GenerateMessageACK returns false, no reply is sent at all.
                            if (aCK_Info.MessageType != MessageType.Unknown && GenerateMessageACK(aCK_Info, out TempBuffer_3))
                            {
                                for (Int32 i = 0; i < TempBuffer_3.Count; i++)
                                {
                                    Byte[] temp = TempBuffer_3[i];
                                    // Recovers the control ID each reply was built with. If two
                                    // replies were numbered 7 and 8, the counter now stands at 9,
                                    // giving 9 - 2 = 7 for i = 0 and 9 - 1 = 8 for i = 1.
                                    Int32 MessageIdResponse = MessageResponse_ID - (TempBuffer_3.Count - i);

                                    // Replies are written in list order. For a sample query, the
                                    // query acknowledgment goes first and the data message second.
                                    stream.Write(temp, 0, temp.Length);

                                    if (SaveAllMessages)
                                    {
                                        Byte[] fileContent = temp;
                                        // Reply log names include the recovered message ID, which
                                        // the request logs do not have.
                                        Logger.SaveFile(moduleName, $"Message_ack_{MessageIdResponse}_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref fileContent);
                                        fileContent = Encoding.UTF8.GetBytes(Convert.ToBase64String(fileContent));
                                        Logger.SaveFile(moduleName, $"Message_ack_{MessageIdResponse}_base64_{DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff")}.txt", ref fileContent);
                                    }
                                }
                            }
                        }
                    }

                    // Only a disconnect ends this inner loop. An exception jumps to the outer
                    // catch, which closes the client and then accepts the next one.
                    client.Close();
                }
                catch (Exception ex)
                {
                    // Reached on a read timeout, a broken connection, an interrupt from Stop or a
                    // failed accept; client is null in the last case. The outer loop then either
                    // accepts the next client or exits, if IsStarted is now false.
                    client?.Close();
                    if (isStarted) LastException = new Exception("Ошибка чтения сокета: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Socket.Poll with a zero timeout and SelectRead returns true when data is readable or
        /// when the connection has been closed or reset. The caller uses it only after a pass that
        /// read nothing, and treats true as the peer having closed the connection.
        /// </summary>
        private Boolean ClientIsConnected(TcpClient _TcpClient)
        {
            Boolean result = true;

            if (_TcpClient.Client.Poll(0, SelectMode.SelectRead)) result = false;
            return result;
        }

        #endregion

        #region Parse incoming message

        /// <summary>
        /// Decodes one collected message into ACK_Info and raises OnResultReceived for result
        /// messages. The HL7 text is converted to XML by HL7Convert, and fields are then found by
        /// element names such as MSH.9.1. Returns false when the message is too short or a step in
        /// the try block throws; the exception is then passed to OnException. Otherwise it returns
        /// true, even for an unrecognized message, whose MessageType stays Unknown.
        /// </summary>
        private Boolean ParseMessage(ref Byte[] _Message, out ACK_Info _ACK_Info)
        {
            _ACK_Info = new ACK_Info();

            // Raised before the length check, so subscribers also see messages that are too short
            // to decode.
            OnExchangeMessageReceived(_Message);

            String messageString = null;

            // Messages of four bytes or fewer are not decoded. They get MessageType Unknown and a
            // false return.
            if (_Message.Length > 4)
            {
                Int32 startIndex = 0;
                Int32 endIndex = _Message.Length - 1;

                if (_Message[0] == VT) startIndex = 1;
                // Framing is stripped only where it is present: a leading VT and a trailing CR FS
                // CR. For a 10-byte frame made of VT, six payload bytes, CR, FS and CR, startIndex
                // is 1 and endIndex is 9 - 2 = 7. Bytes 1 to 7 are kept, which is the payload plus
                // the CR that ends its last segment.
                if (_Message[endIndex] == CR && _Message[endIndex - 1] == FS && _Message[endIndex - 2] == CR) endIndex = endIndex - 2;

                Byte[] tempMessageBytes = new Byte[endIndex - startIndex + 1];
                Array.Copy(_Message, startIndex, tempMessageBytes, 0, tempMessageBytes.Length);
                // The payload is always decoded as UTF-8, whatever MSH.18 declares.
                messageString = Encoding.UTF8.GetString(tempMessageBytes);
            }

            if (messageString == null)
            {
                _ACK_Info.MessageType = MessageType.Unknown;
                return false;
            } 

            try
            {
                Boolean isResults = false;

                // The converted XML is searched by tag name. The first HL7Message element serves
                // as the root for header lookups, and if it is missing, an exception is thrown
                // into the catch below.
                String xmlMessage = HL7Convert.HL7_to_XML(messageString, "UTF-8");
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xmlMessage);
                XmlElement xmlMessageTree = null;

                XmlNodeList tempNodeList = xmlDocument.GetElementsByTagName("HL7Message");
                if (tempNodeList.Count > 0) xmlMessageTree = (XmlElement)tempNodeList[0];
                if (xmlMessageTree == null) throw new Exception("Не удалось найти корневой элемент 'root_element'");

                // MSH.9.1 and MSH.9.2 choose the branch. ACK with Q03 is the peer's
                // acknowledgment, QRY with Q02 is a sample query, and every other combination is
                // checked for OBX results.
                _ACK_Info.MessageType_9_1 = GetXmlElementValue(xmlMessageTree, "MSH.9.1", false);
                _ACK_Info.MessageType_9_2 = GetXmlElementValue(xmlMessageTree, "MSH.9.2", false);

                if (_ACK_Info.MessageType_9_1 == "ACK" && _ACK_Info.MessageType_9_2 == "Q03")
                {
                    _ACK_Info.MessageType = MessageType.Ack;
                    return true;
                }
                else if (_ACK_Info.MessageType_9_1 == "QRY" && _ACK_Info.MessageType_9_2 == "Q02")
                {
                    // QRD.8 carries the sample identifier. It is used for the order lookup and
                    // echoed back in the data reply.
                    _ACK_Info.SampleID = GetXmlElementValue(xmlMessageTree, "QRD.8", false);

                    _ACK_Info.MessageType = MessageType.SampleQuery;

                    // These header values are copied into the replies. MSH.10 becomes MSA.2, and
                    // the other values go into the reply's MSH.
                    _ACK_Info.MessageControlID = GetXmlElementValue(xmlMessageTree, "MSH.10", false);
                    _ACK_Info.MessageProcessingID = GetXmlElementValue(xmlMessageTree, "MSH.11", false);
                    _ACK_Info.Version = GetXmlElementValue(xmlMessageTree, "MSH.12", false);
                    _ACK_Info.Encoding = GetXmlElementValue(xmlMessageTree, "MSH.18", false);

                    // When MSH.7 is missing or empty, Date keeps DateTime.MinValue, and the
                    // replies carry 00010101000000 in MSH.7.
                    String tempDate = GetXmlElementValue(xmlMessageTree, "MSH.7", true);
                    // GetXmlElementValue with _IsDate true has already turned yyyyMMdd and
                    // yyyyMMddHHmmss into these formats. A date in none of the HL7 forms throws, and
                    // the whole message is then treated as failed.
                    if (!String.IsNullOrEmpty(tempDate)) _ACK_Info.Date = Helpers.ParseHl7Date(tempDate);

                    return true;
                }
                else
                {
                    // Any message that is neither an acknowledgment nor a sample query is treated
                    // as a possible result message. It counts as one only if at least one OBX code
                    // below is recognized.
                    AnalyzerDriver_Biochemical_EOS_BRAVO_Results results_New = new AnalyzerDriver_Biochemical_EOS_BRAVO_Results();

                    String tempDate = GetXmlElementValue(xmlMessageTree, "MSH.7", true);
                    if (!String.IsNullOrEmpty(tempDate)) results_New.DATETIME = Helpers.ParseHl7Date(tempDate);

                    results_New.BARCODE = GetXmlElementValue(xmlMessageTree, "OBR.2", false);
                    // The patient name is built from PID.5.1 to PID.5.3, skipping empty parts. X,
                    // Y and an empty third part give "X Y", and with OBR.2 set to 123,
                    // BARCODE_PATIENT becomes "123 - X Y".
                    results_New.PATIENT = GetXmlElementValue(xmlMessageTree, "PID.5.1", false);

                    tempDate = GetXmlElementValue(xmlMessageTree, "PID.5.2", false);
                    if (!String.IsNullOrEmpty(tempDate)) results_New.PATIENT = results_New.PATIENT + " " + tempDate;

                    tempDate = GetXmlElementValue(xmlMessageTree, "PID.5.3", false);
                    if (!String.IsNullOrEmpty(tempDate)) results_New.PATIENT = results_New.PATIENT + " " + tempDate;

                    results_New.BARCODE_PATIENT = results_New.BARCODE + " - " + results_New.PATIENT;

                    // Counts recognized OBX entries, duplicates included. Zero means the message
                    // is saved as unknown, and no event or reply follows.
                    Int32 patametersCount = 0;

                    // Searches the whole document, so every OBX segment is visited in document
                    // order.
                    tempNodeList = xmlDocument.GetElementsByTagName("OBX");
                    foreach (XmlNode xmlNode in tempNodeList)
                    {
                        XmlElement xmlElement = (XmlElement)xmlNode;

                        // Within one OBX, only the first OBX.4 and the first OBX.5 are used. An
                        // OBX that lacks either one is skipped without being counted.
                        XmlNodeList TempNodeList_OBX_4 = xmlElement.GetElementsByTagName("OBX.4");
                        if (TempNodeList_OBX_4 != null && TempNodeList_OBX_4.Count > 0)
                        {
                            XmlElement OBX_4 = (XmlElement)TempNodeList_OBX_4[0];

                            XmlNodeList TempNodeList_OBX_5 = xmlElement.GetElementsByTagName("OBX.5");
                            if (TempNodeList_OBX_5 != null && TempNodeList_OBX_5.Count > 0)
                            {
                                XmlElement OBX_5 = (XmlElement)TempNodeList_OBX_5[0];

                                String tempRate = OBX_4.InnerText;
                                String tempValue = OBX_5.InnerText;

                                // Codes are compared exactly, case included, and unlisted codes
                                // are ignored. If the same code appears twice, the later value
                                // overwrites the earlier one, but both are counted.
                                if (tempRate == "ALB")
                                {
                                    patametersCount++;
                                    results_New.ALB = tempValue;
                                }
                                else if (tempRate == "TB")
                                {
                                    patametersCount++;
                                    results_New.TB = tempValue;
                                }
                                else if (tempRate == "TBB")
                                {
                                    patametersCount++;
                                    results_New.TBB = tempValue;
                                }
                                else if (tempRate == "DB")
                                {
                                    patametersCount++;
                                    results_New.DB = tempValue;
                                }
                                else if (tempRate == "CRE")
                                {
                                    patametersCount++;
                                    results_New.CRE = tempValue;
                                }
                                else if (tempRate == "GLU")
                                {
                                    patametersCount++;
                                    results_New.GLU = tempValue;
                                }
                                else if (tempRate == "CHOL")
                                {
                                    patametersCount++;
                                    results_New.CHOL = tempValue;
                                }
                                else if (tempRate == "UREA")
                                {
                                    patametersCount++;
                                    results_New.UREA = tempValue;
                                }
                                else if (tempRate == "ALP")
                                {
                                    patametersCount++;
                                    results_New.ALP = tempValue;
                                }
                                else if (tempRate == "ALT")
                                {
                                    patametersCount++;
                                    results_New.ALT = tempValue;
                                }
                                else if (tempRate == "AST")
                                {
                                    patametersCount++;
                                    results_New.AST = tempValue;
                                }
                                else if (tempRate == "GGT")
                                {
                                    patametersCount++;
                                    results_New.GGT = tempValue;
                                }
                                else if (tempRate == "Ca")
                                {
                                    patametersCount++;
                                    results_New.Ca = tempValue;
                                }
                                else if (tempRate == "Cl")
                                {
                                    patametersCount++;
                                    results_New.Cl = tempValue;
                                }
                                else if (tempRate == "K")
                                {
                                    patametersCount++;
                                    results_New.K = tempValue;
                                }
                                else if (tempRate == "Na")
                                {
                                    patametersCount++;
                                    results_New.Na = tempValue;
                                }
                                else if (tempRate == "P")
                                {
                                    patametersCount++;
                                    results_New.P = tempValue;
                                }
                                else if (tempRate == "TP")
                                {
                                    patametersCount++;
                                    results_New.TP = tempValue;
                                }
                                else if (tempRate == "AMY")
                                {
                                    patametersCount++;
                                    results_New.AMY = tempValue;
                                }
                                else if (tempRate == "Fe")
                                {
                                    patametersCount++;
                                    results_New.Fe = tempValue;
                                }
                                else if (tempRate == "Mg")
                                {
                                    patametersCount++;
                                    results_New.Mg = tempValue;
                                }
                                else if (tempRate == "CK")
                                {
                                    patametersCount++;
                                    results_New.CK = tempValue;
                                }
                                else if (tempRate == "LDH")
                                {
                                    patametersCount++;
                                    results_New.LDH = tempValue;
                                }
                                else if (tempRate == "TG")
                                {
                                    patametersCount++;
                                    results_New.TG = tempValue;
                                }
                                else if (tempRate == "MgUV")
                                {
                                    patametersCount++;
                                    results_New.MgUV = tempValue;
                                }
                                else if (tempRate == "CaArs")
                                {
                                    patametersCount++;
                                    results_New.CaArs = tempValue;
                                }
                                else if (tempRate == "CRP")
                                {
                                    patametersCount++;
                                    results_New.CRP = tempValue;
                                }
                                else if (tempRate == "UA")
                                {
                                    patametersCount++;
                                    results_New.UA = tempValue;
                                }
                                else if (tempRate == "AMM")
                                {
                                    patametersCount++;
                                    results_New.AMM = tempValue;
                                }
                                else if (tempRate == "HbA1")
                                {
                                    patametersCount++;
                                    results_New.HbA1 = tempValue;
                                }
                                else if (tempRate == "RF")
                                {
                                    patametersCount++;
                                    results_New.RF = tempValue;
                                }
                                else if (tempRate == "HDL")
                                {
                                    patametersCount++;
                                    results_New.HDL = tempValue;
                                }
                                else if (tempRate == "LDL")
                                {
                                    patametersCount++;
                                    results_New.LDL = tempValue;
                                }
                            }
                        }
                    }

                    // This is the only place this branch sets MessageType. Otherwise it keeps its
                    // default, Unknown, and ReadCycle sends no reply.
                    if (patametersCount > 0) _ACK_Info.MessageType = MessageType.Results;

                    if (patametersCount == 0)
                    {
                        isResults = true;
                    }
                    
                    // Set only when no test was recognized. The saved file holds the converted XML
                    // rather than the raw bytes, because fileContent is replaced before saving.
                    if (isResults)
                    {
                        Byte[] fileContent = _Message;

                        MemoryStream memoryStream = new MemoryStream();
                        xmlDocument.Save(memoryStream);
                        memoryStream.Position = 0;
                        fileContent = memoryStream.ToArray();

                        Logger.SaveFile(moduleName, "Message_unknown_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".txt", ref fileContent);
                    }

                    // These lookups search the whole document rather than only the HL7Message
                    // element, and the first match wins.
                    tempNodeList = xmlDocument.GetElementsByTagName("MSH.10");
                    if (tempNodeList != null && tempNodeList.Count > 0) _ACK_Info.MessageControlID = tempNodeList[0].InnerText;

                    tempNodeList = xmlDocument.GetElementsByTagName("MSH.11");
                    if (tempNodeList != null && tempNodeList.Count > 0) _ACK_Info.MessageProcessingID = tempNodeList[0].InnerText;

                    tempNodeList = xmlDocument.GetElementsByTagName("MSH.12");
                    if (tempNodeList != null && tempNodeList.Count > 0) _ACK_Info.Version = tempNodeList[0].InnerText;

                    tempNodeList = xmlDocument.GetElementsByTagName("MSH.18");
                    if (tempNodeList != null && tempNodeList.Count > 0) _ACK_Info.Encoding = tempNodeList[0].InnerText;

                    // The reply's MSH.7 repeats the time of the received message.
                    _ACK_Info.Date = results_New.DATETIME;

                    // Raised on the reader thread before the acknowledgment is built, so a slow
                    // subscriber delays the reply.
                    if (_ACK_Info.MessageType == MessageType.Results) OnResultReceived(results_New);
                }
            }
            catch (Exception ex)
            {
                // Also reached when MSH.7 holds an unparseable date or the XML has no HL7Message
                // element.
                OnException(ex);

                return false;
            }

            // Reached by the result branch, including messages with no recognized tests.
            return true;
        }

        /// <summary>
        /// Returns the inner text of the first element named _Find below _Element, or an empty
        /// string when there is no such element or its text is empty. With _IsDate set, yyyyMMdd
        /// becomes dd.MM.yyyy and yyyyMMddHHmmss becomes dd.MM.yyyy HH:mm:ss. Any other value is
        /// returned unchanged.
        /// </summary>
        public String GetXmlElementValue(XmlElement _Element, String _Find, Boolean _IsDate)
        {
            DateTime tempDate;
            String result = "";

            XmlNodeList xmlNodeList = _Element.GetElementsByTagName(_Find);
            if (xmlNodeList != null && xmlNodeList.Count > 0 && !String.IsNullOrEmpty(xmlNodeList[0].InnerText)) result = xmlNodeList[0].InnerText;
            if (_IsDate)
            {
                if (DateTime.TryParseExact(result, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out tempDate)) result = tempDate.ToString("dd.MM.yyyy");
                // Tested against text that may already be converted, which can no longer match
                // this pattern, so at most one conversion happens. An exact parse needs the whole
                // string to match, so an 8-digit value fails here and a 14-digit value fails the
                // test above.
                if (DateTime.TryParseExact(result, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out tempDate)) result = tempDate.ToString("dd.MM.yyyy HH:mm:ss");
            }

            return result;
        }

        #endregion

        #region Generate ACK

        /// <summary>
        /// Builds the framed replies for one classified message into _MessageBytes, in send order.
        /// Returns true with an empty list for an acknowledgment, one message for results, and one
        /// or two for a sample query. Returns false for any other type, or when building throws;
        /// the exception is then written to a file rather than raised.
        /// </summary>
        private Boolean GenerateMessageACK(ACK_Info _ACK_Info, out List<Byte[]> _MessageBytes)
        {
            _MessageBytes = new List<Byte[]>();

            try
            {
                if (_ACK_Info.MessageType == MessageType.Ack)
                {
                    if (SaveAllMessages)
                    {
                        Byte[] function = Encoding.UTF8.GetBytes("Сообщение определено как подтверждение получения сообщения");
                        Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref function);
                    }

                    // The peer's own acknowledgment gets no reply.
                    return true;
                }
                else if (_ACK_Info.MessageType == MessageType.Results)
                {
                    if (SaveAllMessages)
                    {
                        Byte[] data = Encoding.UTF8.GetBytes("Сообщение определено как результаты по образцу");
                        Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref data);
                    }

                    // Подтверждаем получение результатов
                    Int32 MessageID = Interlocked.Increment(ref MessageResponse_ID) - 1;

                    // The reply is built as XML using the same dotted element names the parser
                    // reads, then converted to HL7 text with HL7Convert.XML_to_HL7.
                    XmlDocument xmlDocument = XmlCreator.CreateXMLDocument();

                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.4", "NorbeZa");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.5", "Hospitex");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.6", "EOSBravo");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", _ACK_Info.Date.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "ACK");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "R01");
                    // MSH.10 carries this reply's own ID from the shared counter, while MSA.2
                    // echoes the received MSH.10 so the reply refers to the message it answers.
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", MessageID.ToString());
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", _ACK_Info.MessageProcessingID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", _ACK_Info.Version);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.16", "0");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", _ACK_Info.Encoding);

                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.1", "AA");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.2", _ACK_Info.MessageControlID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.5", "0");

                    // Turns the XML into a string by saving it to a memory stream and reading it
                    // back from the start.
                    MemoryStream memory = new MemoryStream();
                    xmlDocument.Save(memory);
                    memory.Position = 0;
                    StreamReader reader = new StreamReader(memory);
                    String outPutXML = reader.ReadToEnd();
                    reader.Close();

                    String outPutHL7 = HL7Convert.XML_to_HL7(outPutXML);

                    // Frame layout is VT, the UTF-8 HL7 text, then CR FS CR. A 100-byte payload
                    // gives a 104-byte buffer, with VT at 0, the text at 1 to 100, CR at 101, FS
                    // at 102 and CR at 103.
                    Byte[] outputBuffer = Encoding.UTF8.GetBytes(outPutHL7);
                    Byte[] buffer = new Byte[1 + outputBuffer.Length + 1 + 1 + 1];
                    buffer[0] = VT;
                    Array.Copy(outputBuffer, 0, buffer, 1, outputBuffer.Length);
                    buffer[buffer.Length - 3] = CR;
                    buffer[buffer.Length - 2] = FS;
                    buffer[buffer.Length - 1] = CR;

                    _MessageBytes.Add(buffer);

                    return true;
                }
                else if (_ACK_Info.MessageType == MessageType.SampleQuery)
                {
                    if (SaveAllMessages)
                    {
                        Byte[] data = Encoding.UTF8.GetBytes("Сообщение определено как запрос данных по образцу");
                        Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref data);
                    }

                    // Подтверждаем запрос данных по образцу

                    Boolean noDataBySample = false;
                    String barcode = _ACK_Info.SampleID;
                    // Either failure, no subscriber or a subscriber returning false, sets
                    // noDataBySample. The query is then answered with QAK.2 NF and no data
                    // message.
                    if (OnOrderContainerRequest == null)
                    {
                        Byte[] data = Encoding.UTF8.GetBytes("Внутренняя ошибка: служба не отслеживает событие запроса информации о контейнере по его номеру");
                        Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref data);

                        noDataBySample = true;
                    }

                    OrderContainerInfo orderContainerInfo = null;

                    // The handler is called only when one is attached. Its orderContainerInfo is
                    // used only when it returns true.
                    if (OnOrderContainerRequest != null && !OnOrderContainerRequest(barcode, out orderContainerInfo, out String errorMessage))
                    {
                        Byte[] data = Encoding.UTF8.GetBytes("Не удалось получить информацию о контейнере из БД");
                        Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref data);

                        noDataBySample = true;
                    }

                    // The query acknowledgment takes one ID and the data message takes the next,
                    // so a query that is answered with data uses two consecutive IDs.
                    Int32 MessageID = Interlocked.Increment(ref MessageResponse_ID) - 1;

                    XmlDocument xmlDocument = XmlCreator.CreateXMLDocument();

                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.4", "NorbeZa");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.5", "Hospitex");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.6", "EOSBravo");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", _ACK_Info.Date.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "QCK");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "Q02");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", MessageID.ToString());
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", _ACK_Info.MessageProcessingID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", _ACK_Info.Version);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", _ACK_Info.Encoding);

                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.1", "AA");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.2", _ACK_Info.MessageControlID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.3", "Message Accepted");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.6", "0");

                    XmlCreator.AddToXmlDocument(xmlDocument, "ERR", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "ERR.1", "0");

                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK", null);

                    // QAK.2 is NF after a failed lookup and OK otherwise. OK is also sent when the
                    // lookup succeeded but returned no container, and in that case no data message
                    // follows.
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK.1", "SR");
                    if (noDataBySample)
                        XmlCreator.AddToXmlDocument(xmlDocument, "QAK.2", "NF");
                    else
                        XmlCreator.AddToXmlDocument(xmlDocument, "QAK.2", "OK");

                    MemoryStream memory = new MemoryStream();
                    xmlDocument.Save(memory);
                    memory.Position = 0;
                    StreamReader reader = new StreamReader(memory);
                    String outPutXML = reader.ReadToEnd();
                    reader.Close();

                    String outPutHL7 = HL7Convert.XML_to_HL7(outPutXML);

                    Byte[] outputBuffer = Encoding.UTF8.GetBytes(outPutHL7);
                    Byte[] buffer = new Byte[1 + outputBuffer.Length + 1 + 1 + 1];
                    buffer[0] = VT;
                    Array.Copy(outputBuffer, 0, buffer, 1, outputBuffer.Length);
                    buffer[buffer.Length - 3] = CR;
                    buffer[buffer.Length - 2] = FS;
                    buffer[buffer.Length - 1] = CR;

                    _MessageBytes.Add(buffer);

                    // Если данных по пробирке нет, то возвращаем результат выполнения функции
                    if (noDataBySample) return true;

                    // Если данных по пробирке нет, то возвращаем результат выполнения функции
                    if (orderContainerInfo == null) return true;

                    // Отправляем данные об исследовании
                    MessageID = Interlocked.Increment(ref MessageResponse_ID) - 1;

                    xmlDocument = XmlCreator.CreateXMLDocument();

                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.1", "|");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.2", "^~\\&");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.3", "LIS");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.4", "NorbeZa");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.5", "EOSBravo");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.6", "Hospitex");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.7", _ACK_Info.Date.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.1", "DSR");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.9.2", "Q03");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.10", MessageID.ToString());
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.11", _ACK_Info.MessageProcessingID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.12", _ACK_Info.Version);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSH.18", _ACK_Info.Encoding);

                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.1", "AA");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.2", _ACK_Info.MessageControlID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.3", "Message Accepted");
                    XmlCreator.AddToXmlDocument(xmlDocument, "MSA.6", "0");

                    XmlCreator.AddToXmlDocument(xmlDocument, "ERR", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "ERR.1", "0");

                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK", null);
                    
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK.1", "SR");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QAK.2", "OK");

                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD", null);

                    // QRD.1, QRF.2 and QRF.3 use the current local time, while MSH.7 repeats the
                    // time of the received message.
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD.1", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD.2", "R");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD.3", "D");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD.4", "1");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD.7", "RD");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD.8", _ACK_Info.SampleID);
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD.9", "OTH");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRD.12", "T");

                    XmlCreator.AddToXmlDocument(xmlDocument, "QRF", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRF.1", "EOSBravo");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRF.2", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRF.3", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRF.5", "RCT");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRF.6", "COR");
                    XmlCreator.AddToXmlDocument(xmlDocument, "QRF.7", "ALL");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "1");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", "0");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "2");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", "0");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "3");
                    // Name parts are joined with single spaces exactly as given, so an empty part
                    // leaves a double space.
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", orderContainerInfo.PatientSName + " " + orderContainerInfo.PatientName + " " + orderContainerInfo.PatientMName);

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "4");
                    // Birth date only, with the time fixed at 000000.
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", orderContainerInfo.PatientBirthdate.ToString("yyyyMMdd") + "000000");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "5");
                    // Only the exact value Ж maps to F. Any other value, including empty or null,
                    // is sent as M.
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", orderContainerInfo.PatientSex == "Ж" ? "F" : "M");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "6");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "7");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "8");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "9");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "10");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "11");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "12");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "13");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "14");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "15");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", "outpatient");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "16");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "17");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", "own");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "18");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "19");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "20");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "21");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", _ACK_Info.SampleID);

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "22");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", orderContainerInfo.OrderContId.ToString());

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "23");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", orderContainerInfo.OrderDate.ToString("yyyyMMddHHmmss"));

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "24");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", "N");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "25");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "26");
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3", "Serum");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "27");

                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", "28");

                    // Test lines are numbered consecutively from 29, and a skipped rate does not
                    // use up a number.
                    Int32 dspIndex = 29;

                    foreach (Int32 rateId in orderContainerInfo.RateIdList)
                    {
                        ExternalDeviceRateBaseModel deviceRate = options.DeviceRates.Find(x => x.rateId == rateId);
                        if (deviceRate != null)
                        {
                            AnalyzerDriver_Biochemical_EOS_BRAVO_Options.RateDeviceTestAssociation rateDeviceTestAssociation = options.DeviceTestsCodes.Find(x => x.RateId == rateId);
                            if (rateDeviceTestAssociation != null && !String.IsNullOrEmpty(rateDeviceTestAssociation.RateTestCode))
                            {
                                XmlCreator.AddToXmlDocument(xmlDocument, "DSP", null);
                                XmlCreator.AddToXmlDocument(xmlDocument, "DSP.1", dspIndex.ToString());
                                // The test code goes in the first component of DSP.3, followed by
                                // an empty fourth component.
                                XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3.1", rateDeviceTestAssociation.RateTestCode);
                                XmlCreator.AddToXmlDocument(xmlDocument, "DSP.3.4", "");
                                dspIndex++;
                            }
                        }
                    }

                    // DSC ends the message with an empty continuation field.
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSC", null);
                    XmlCreator.AddToXmlDocument(xmlDocument, "DSC.1", "");

                    memory = new MemoryStream();
                    xmlDocument.Save(memory);
                    memory.Position = 0;
                    reader = new StreamReader(memory);
                    outPutXML = reader.ReadToEnd();
                    reader.Close();

                    outPutHL7 = HL7Convert.XML_to_HL7(outPutXML);

                    outputBuffer = Encoding.UTF8.GetBytes(outPutHL7);
                    buffer = new Byte[1 + outputBuffer.Length + 1 + 1 + 1];
                    buffer[0] = VT;
                    Array.Copy(outputBuffer, 0, buffer, 1, outputBuffer.Length);
                    buffer[buffer.Length - 3] = CR;
                    buffer[buffer.Length - 2] = FS;
                    buffer[buffer.Length - 1] = CR;

                    _MessageBytes.Add(buffer);

                    return true;
                }
                else
                {
                    // Any other type gets no reply. This note is written only when
                    // options.SaveAllMessages is set.
                    if (options.SaveAllMessages)
                    {
                        Byte[] fileContent = Encoding.UTF8.GetBytes($"Тип сообщения не определен");
                        Logger.SaveFile(moduleName, "Message_ack_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref fileContent);
                    }

                    return false;
                }
            }
            catch (Exception ex)
            {
                // On a failure, every reply from this call is dropped, including a query
                // acknowledgment already added, because ReadCycle sends nothing when false is
                // returned.
                Byte[] data = Encoding.UTF8.GetBytes($"Непредвиденная ошибка: {ex.Message}\r\n{ex.StackTrace}");
                Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref data);

                return false;
            }
        }

        #endregion

        #region ACK_Info

        /// <summary>
        /// ParseMessage's classification. Unknown is the default value, so an ACK_Info whose type
        /// was never set counts as unrecognized and gets no reply.
        /// </summary>
        private enum MessageType
        {
            Unknown = 0,
            SampleQuery = 1,
            Results = 2,
            Ack = 3
        }

        /// <summary>
        /// Carries header values from a received message into GenerateMessageACK. String fields
        /// start out empty rather than null, so any field never set is echoed as an empty value.
        /// </summary>
        private class ACK_Info
        {
            public DateTime Date;
            public MessageType MessageType;
            public String SampleID = String.Empty;
            public String MessageControlID = String.Empty;
            public String MessageProcessingID = String.Empty;

            public String MessageType_9_1 = String.Empty;
            public String MessageType_9_2 = String.Empty;
            public String Version = String.Empty;
            public String Encoding = String.Empty;
        }

        #endregion
    }
}
