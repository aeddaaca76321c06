/*
 * Runs a TCP server for a laboratory analyzer. A background thread accepts one connection at a
 * time and waits for the analyzer's ENQ. It then reads a framed message, where each frame sits
 * between STX and ETX or ETB and gets an ACK, and joins the frames into record text. HL7Convert
 * turns that text into XML, and the message is classified as a results report, a query for one
 * barcode, a query for all samples, or a connection test. Queries are answered with order data
 * obtained from the container-request event handlers, framed the same way in reverse, while
 * results are mapped through the configured device codes onto named fields and raised through
 * OnResultReceived. Start must be called before anything is served; Stop clears the IsStarted flag
 * that the reader thread polls, and failures are written as files through Logger.
 */
#pragma warning disable IDE0044
#pragma warning disable IDE0090
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using HL7Converter;
using SimplexAnalyzerDriver_Common;
using SimplexAnalyzersCommon;

namespace SimplexAnalyzerDriver_Biochemical_Miura200
{
    /// <summary>
    /// Owns the listener socket and the single reader thread. Every exchange with the analyzer,
    /// including the calls into event handlers, happens on that thread, so a slow handler holds up
    /// further reading until it returns.
    /// </summary>
    internal class TcpListener_Miura200
    {
        /// <summary>
        /// Kinds DetectMessageType can assign. Unknown is its starting value and ReadCycle treats
        /// it like a failed detection. TestConnection is recognised but has no branch in
        /// ReadCycle's switch, so such a message gets nothing beyond the ACKs already sent during
        /// reception.
        /// </summary>
        private enum MessageType
        {
            Unknown = 0,
            TestConnection = 1,
            SampleQuery = 2,
            AllSamplesQuery = 3,
            Results = 4
        }

        // Символы протокола
        private const byte STX = 0x02;
        /// <summary>
        /// Ends a session. ReadCycle ignores a chunk ending with it, ReceiveFullMessage treats a
        /// lone one as the end of a message, and TransmitFullMessage sends it last without waiting
        /// for an ACK.
        /// </summary>
        private const byte EOT = 0x04;
        /// <summary>
        /// The analyzer's request to send; a chunk whose last byte is this value is what makes
        /// ReadCycle start ReceiveFullMessage.
        /// </summary>
        private const byte ENQ = 0x05;
        /// <summary>
        /// Written after the ENQ and after every received frame; when sending, the last byte of
        /// each answer must be this value.
        /// </summary>
        private const byte ACK = 0x06;
        /// <summary>
        /// Closes a frame; TransformMessage also adds its value 3 into the checksum.
        /// </summary>
        private const byte ETX = 0x03;
        /// <summary>
        /// Closes a frame whose record goes on in the next frame; ReceiveFullMessage then joins the
        /// two texts without a CR between them.
        /// </summary>
        private const byte ETB = 0x17;
        /// <summary>
        /// Record separator: TransmitFullMessage splits on it and ReceiveFullMessage puts it
        /// between extracted records.
        /// </summary>
        private const byte CR = 0x0D;
        private const byte LF = 0x0A;
        private const byte VT = 0x0B;
        private const byte FS = 0x1C;

        #region ==================== Переменные ====================
        /// <summary>
        /// Run flag shared between the caller's thread (Start, Stop, SetOptions) and the reader
        /// thread, which checks it before each accept and, in its catch, to tell a shutdown from a
        /// real error.
        /// </summary>
        private bool isStarted = false;
        /// <summary>
        /// Current settings: address and port for Start, SaveAllMessages for the extra log files,
        /// and DeviceRatesCodes to translate between internal rate ids, device test codes and
        /// result field names. SetOptions replaces it.
        /// </summary>
        private AnalyzerDriver_Biochemical_Miura200_Options options = null;
        /// <summary>
        /// Last stored error; the setter compares by message text so that a repeated identical
        /// error does not raise OnException again.
        /// </summary>
        private Exception lastException = null;
        /// <summary>
        /// Created anew by each Start and stopped by Stop; ReadCycle blocks on it in
        /// AcceptTcpClient.
        /// </summary>
        private TcpListener tcpListener = null;
        /// <summary>
        /// Runs ReadCycle; each Start creates a new one.
        /// </summary>
        private Thread treadReadCycle = null;
        #endregion

        #region ==================== Свойства ====================
        /// <summary>
        /// Set to true before the socket opens so the new reader thread does not leave at once; set
        /// to false on a failed start and at the very beginning of Stop.
        /// </summary>
        public bool IsStarted { get => isStarted; private set => isStarted = value; }
        /// <summary>
        /// The getter never yields null: with nothing stored it returns a fresh generic exception.
        /// </summary>
        public Exception LastException
        {
            get
            {
                return lastException ?? (new Exception("Неизвестная ошибка"));
            }
            set
            {
                // OnException fires only when the new message text differs from the stored one, so
                // a socket error repeated on every loop pass is reported once. The value is stored
                // either way.
                if (lastException == null || lastException.Message != value.Message)
                {
                    OnException?.Invoke(value);
                }
                lastException = value;
            }
        }
        #endregion

        // Наименование модуля
        private string moduleName = string.Empty;

        #region ==================== Делегаты и события ====================
        public delegate void OnExceptionDelegate(Exception _Exception);
        /// <summary>
        /// Raised from the LastException setter, which may run on the reader thread or on the
        /// thread calling Start.
        /// </summary>
        public event OnExceptionDelegate OnException;

        public delegate void OnResultReceivedDelegate(AnalyzerDriver_Biochemical_Miura200_Results _Results);
        /// <summary>
        /// Raised by ParseResults_10910_01F on the reader thread, once for each barcode found in a
        /// results message.
        /// </summary>
        public event OnResultReceivedDelegate OnResultReceived;

        /// <summary>
        /// Called with the barcode of a single-sample query. A false return leads to the
        /// header-and-terminator fallback reply. True with a null container means no reply is sent
        /// at all.
        /// </summary>
        public event AnalyzerDriver_Base.OrderContainerRequestDelegate OnOrderContainerRequest;

        /// <summary>
        /// Called for an ALL query; a false return and an empty list both lead to the
        /// header-and-terminator fallback reply.
        /// </summary>
        public event AnalyzerDriver_Base.AllOrderContainersRequestDelegate OnAllOrderContainersRequest;
        #endregion

        #region ==================== Конструктор ====================
        /// <summary>
        /// Stores the options and module name without opening any socket. The two empty internal
        /// handlers keep OnException and OnResultReceived from being null, which
        /// ParseResults_10910_01F relies on when it calls Invoke without a check.
        /// </summary>
        public TcpListener_Miura200(AnalyzerDriver_Biochemical_Miura200_Options _Options, string _ModuleName)
        {
            moduleName = _ModuleName;
            options = _Options;
            // Определение необходимых подписок на внутренние события
            OnException += TcpListener_Miura200_OnException;
            OnResultReceived += TcpListener_Miura200_OnResultReceived;
        }

        private void TcpListener_Miura200_OnResultReceived(AnalyzerDriver_Biochemical_Miura200_Results _Results)
        {

        }

        private void TcpListener_Miura200_OnException(Exception _Exception)
        {
        }
        #endregion

        #region ==================== Публичные методы ====================
        /// <summary>
        /// While running, the listener is rebuilt around the new options: Stop, with its 5 s pause,
        /// and then Start. Start's result is not looked at here, so a failed restart shows up only
        /// as IsStarted false and a LastException report.
        /// </summary>
        public void SetOptions(AnalyzerDriver_Biochemical_Miura200_Options _Options)
        {
            // Если уже работаем - нужно переохранить настройки
            if (IsStarted)
            {
                Stop();
                options = _Options;
                Start();
            }

            // Если нет ничего запущено - то только сохраняем настройки
            else
            {
                options = _Options;
            }
        }

        /// <summary>
        /// Returns true once the listener is bound and the reader thread has been launched. It
        /// returns false, with LastException set, when the address does not parse or the socket
        /// cannot be opened. Calling it while running first goes through Stop.
        /// </summary>
        public bool Start()
        {
            try
            {
                if (IsStarted)
                {
                    Stop();
                }
                // Raised before the thread starts so that ReadCycle's first check passes.
                IsStarted = true;

                // Открытие сокета для ожидания подключений
                IPAddress localAddr = IPAddress.Parse(options.IpAddress);
                tcpListener = new TcpListener(localAddr, options.Port);
                // Backlog of 1: ReadCycle serves one connection and only accepts the next after
                // the current session ends.
                tcpListener.Start(1);

                // Запуск потока чтения данных
                treadReadCycle = new Thread(ReadCycle);
                // The thread is not marked as background, so the process waits for it to end,
                // which happens after IsStarted drops.
                treadReadCycle.Start();
                return true;
            }
            catch (Exception exception)
            {
                IsStarted = false;
                LastException = new Exception("Ошибка открытия сокета: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears the flag first, so the exception the reader gets from the stopped listener is not
        /// reported. Stopping the listener ends a blocking AcceptTcpClient. Interrupt is what ends
        /// an active session: the inner read loop never checks the flag, but the
        /// ThreadInterruptedException raised at its next Thread.Sleep lands in ReadCycle's catch,
        /// which closes the client. Errors here are swallowed, and the closing 5 s pause gives the
        /// reader time to leave before a following Start binds the port again.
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
                    catch (ThreadInterruptedException) { }
                }
            }
            catch (Exception) { }

            Thread.Sleep(5000);
        }
        #endregion

        #region ==================== Потоки ====================
        /// <summary>
        /// The outer loop accepts a client, serves it until it disconnects or fails, closes it, and
        /// accepts again until IsStarted is false. During a session it polls every 10 ms and
        /// gathers all available bytes into one chunk. It reacts only when the chunk's last byte is
        /// ENQ, which starts a framed message, or EOT; other bytes are dropped. Any exception
        /// closes the client and, while still running, is reported through LastException before the
        /// next accept.
        /// </summary>
        private void ReadCycle()
        {
            // Scratch buffer reused for every read; each read is appended into a new
            // bufferReceivedFull of exactly the combined size.
            byte[] bufferReceived = new byte[1000];
            // Leaves at once if no listener exists.
            if (tcpListener == null) { return; }
            while (true)
            {
                if (!IsStarted) { break; }
                TcpClient tcpClient = null;
                try
                {
                    NetworkStream networkStream = null;
                    byte[] bufferReceivedFull = null;
                    byte[] bufferReceivedFullTemp = null;
                    bool readingcycle = true;

                    // Блокирование работы до подключения клиента
                    tcpClient = tcpListener.AcceptTcpClient();
                    // The timeout applies only to a blocking Read; the loops below read only while
                    // DataAvailable is true, so Read normally returns at once.
                    tcpClient.ReceiveTimeout = 15000;
                    tcpClient.ReceiveBufferSize = 1000;

                    // Чтение данных
                    networkStream = tcpClient.GetStream();
                    // Each pass is one poll. The loop ends only when the peer is found
                    // disconnected or an exception leaves through the catch.
                    while (readingcycle)
                    {
                        // Each pass starts with an empty chunk, so bytes that do not end in ENQ or
                        // EOT are dropped rather than carried over.
                        bufferReceivedFull = new byte[0];
                        Thread.Sleep(10);

                        // Дочитывание всех байтов в буфер
                        int receivedBytesCount = 0;
                        // Reads until nothing is buffered; a burst split across several reads
                        // still ends up as one chunk.
                        while (networkStream.DataAvailable)
                        {
                            receivedBytesCount = networkStream.Read(bufferReceived, 0, bufferReceived.Length);
                            bufferReceivedFullTemp = new byte[bufferReceivedFull.Length + receivedBytesCount];
                            // Копирование в буфер того что до этого принимали
                            System.Array.Copy(bufferReceivedFull, 0, bufferReceivedFullTemp, 0, bufferReceivedFull.Length);
                            // Копирование в буфер того что принимали сейчас
                            System.Array.Copy(bufferReceived, 0, bufferReceivedFullTemp, bufferReceivedFull.Length, receivedBytesCount);
                            bufferReceivedFull = bufferReceivedFullTemp;
                            // The pause lets further bytes of the same burst arrive before
                            // DataAvailable is checked again.
                            Thread.Sleep(10);
                        }

                        // Проверка того, что клиент подключен
                        bool clientIsConnected = true;
                        // Only an empty pass probes the socket, because
                        // readable-with-nothing-to-read is how a closed connection shows.
                        if (bufferReceivedFull.Length == 0)
                        {
                            clientIsConnected = ClientIsConnected(tcpClient);
                        }

                        // Если подключение потеряно - выход из цикла чтения
                        if (!clientIsConnected)
                        {
                            // Ends this session; the client is closed below and the outer loop
                            // accepts again.
                            readingcycle = false;
                            continue;
                        }

                        // Обработчки, если ничего не было принято
                        if (bufferReceivedFull.Length == 0)
                        {
                            // Idle pause of 100 ms while the client is connected but silent.
                            Thread.Sleep(100);
                            continue;
                        }

                        // Запрос всего сообщения
                        string stringReceived = null;
                        // An ENQ as the last byte starts the receiving exchange. If that fails,
                        // the pass is skipped and the session keeps listening for the next ENQ.
                        if (bufferReceivedFull.Length > 0 && bufferReceivedFull[bufferReceivedFull.Length - 1] == ENQ)
                        {
                            if (!ReceiveFullMessage(networkStream, out stringReceived))
                            {
                                continue;
                            }
                        }

                        // Обработка закрытия подключения
                        if (bufferReceivedFull.Length > 0 && bufferReceivedFull[bufferReceivedFull.Length - 1] == EOT)
                        {
                            // A chunk ending in EOT closes an exchange and carries nothing to
                            // process.
                            continue;
                        }

                        // Обработка полученного сообщения
                        if (stringReceived != null)
                        {
                            // Определение типа сообщения с анализатора
                            MessageType messageType;
                            // A false result and Unknown both end here. The files written hold
                            // bufferReceivedFull, which at this point is the chunk read before the
                            // exchange, ending in ENQ: first the raw bytes, then their base64
                            // text.
                            if (!DetectMessageType(ref stringReceived, out messageType) || messageType == MessageType.Unknown)
                            {
                                Logger.SaveFile(moduleName, "Message_request_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref bufferReceivedFull);

                                // The variable is reused for the base64 copy; the next pass builds
                                // a fresh buffer anyway.
                                bufferReceivedFull = System.Text.Encoding.UTF8.GetBytes(Convert.ToBase64String(bufferReceivedFull));
                                Logger.SaveFile(moduleName, "Message_request_base64_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref bufferReceivedFull);
                            }
                            else
                            {
                                switch (messageType)
                                {
                                    // A single-sample query is answered only when the handler
                                    // produced a reply. A barcode unknown to the database returns
                                    // false, and the analyzer then gets nothing after its ACKs.
                                    case MessageType.SampleQuery:
                                        {
                                            string messageToMiura;
                                            if (GetSampleInfoFromDB_10910_01F(ref stringReceived, out messageToMiura))
                                            {
                                                // Sent without ENQ, after ReceiveFullMessage has
                                                // consumed the analyzer's closing EOT, and ending
                                                // with EOT. The result is not checked, so a failed
                                                // send leaves only a log file.
                                                TransmitFullMessage(networkStream, messageToMiura, false, true);
                                            }
                                        }
                                        break;
                                    case MessageType.AllSamplesQuery:
                                        {
                                            string messageToMiura;
                                            // GetAllSamplesInfoFromDB_10910_01F returns true on
                                            // both its normal and its error path, so this branch
                                            // transmits either the full list or the fallback
                                            // reply.
                                            if (GetAllSamplesInfoFromDB_10910_01F(ref stringReceived, out messageToMiura))
                                            {
                                                TransmitFullMessage(networkStream, messageToMiura, false, true);
                                            }
                                        }
                                        break;
                                    case MessageType.Results:
                                        {
                                            // Results are only consumed; nothing is sent back
                                            // besides the ACKs, and the return value is not used.
                                            ParseResults_10910_01F(ref stringReceived);
                                        }
                                        break;
                                }
                            }
                        }
                    }

                    // Закрытие подключения
                    tcpClient.Close();
                }
                catch (Exception exception)
                {
                    // Null when AcceptTcpClient itself threw, for example after Stop stopped the
                    // listener.
                    tcpClient?.Close();
                    // After Stop this is false, so a shutdown produces no error report.
                    if (isStarted)
                    {
                        LastException = new Exception("Ошибка чтения сокета: " + exception.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Poll with a zero timeout does not block. The method is only called after a pass that
        /// read nothing, where readability means the peer closed or reset the connection, so a true
        /// from Poll becomes false here. A peer that vanished without closing still counts as
        /// connected.
        /// </summary>
        private bool ClientIsConnected(TcpClient _TcpClient)
        {
            bool result = true;

            // Проверяем соединение
            if (_TcpClient.Client.Poll(0, SelectMode.SelectRead))
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Receiving side of the framed exchange. The analyzer's ENQ has already been read; this
        /// method answers it with ACK, then reads frames, ACKing each, until a frame holding the L
        /// (terminator) record, and then the analyzer's closing EOT, or a lone EOT arrives. It returns the record texts without framing,
        /// joined by CR. It returns false, after writing a diagnostic file, on a 4 s silence, on a
        /// frame without STX and ETX or ETB, or on any I/O exception.
        /// </summary>
        public bool ReceiveFullMessage(NetworkStream _Stream, out string _ReceivedMessage)
        {
            _ReceivedMessage = string.Empty;

            string errorMessage = null;
            byte[] errorMessageBytes = null;

            // Список полученных частей сообщения
            List<byte[]> messages = new List<byte[]>();

            // One-byte reply reused for the initial ACK and for every frame.
            byte[] byteACK = new byte[1];
            byteACK[0] = ACK;

            // Прочитка сообщения полностью
            byte[] receivedBytesTemp = new byte[1000];
            // Set by a lone EOT chunk or by a chunk whose frame starts with an L record.
            bool messageIsFull = false;
            byte[] receivedBytes = null;
            byte[] messageToWrite;
            try
            {
                // Подтверждение приема
                _Stream.Write(byteACK, 0, 1);

                // Each pass waits up to 4 s for data, reads everything available as one chunk,
                // classifies it, stores it and ACKs it.
                while (!messageIsFull)
                {
                    // Ожидание поступления данных от Miura
                    DateTime waitStart = DateTime.Now;
                    // Seconds of silence allowed before each frame; the EOT wait after the loop
                    // uses its own literal 4 s.
                    int maxWaitTime = 4;
                    while (!_Stream.DataAvailable)
                    {
                        TimeSpan waited = DateTime.Now - waitStart;
                        if (waited.TotalSeconds > maxWaitTime)
                        {
                            // Leaves the wait; the DataAvailable test just below tells a timeout
                            // from arrival.
                            break;
                        }
                        Thread.Sleep(10);
                    }
                    // Timeout: the frames gathered so far are logged in two forms, decoded as
                    // Windows-1251 and as base64, with one chunk per CRLF-separated line. The
                    // whole message is then abandoned.
                    if (!_Stream.DataAvailable)
                    {
                        string rawmessages = "";
                        string rawmessagesbase64 = "";
                        foreach (var message in messages)
                        {
                            if (!string.IsNullOrEmpty(rawmessagesbase64))
                            {
                                rawmessagesbase64 += $"{(char)CR}{(char)LF}";
                            }
                            rawmessagesbase64 += Convert.ToBase64String(message);

                            if (!string.IsNullOrEmpty(rawmessages))
                            {
                                rawmessages += $"{(char)CR}{(char)LF}";
                            }
                            rawmessages += Encoding.GetEncoding("Windows-1251").GetString(message);
                        }
                        // Данные не поступили за отведенное время - ошибка
                        errorMessage = $"Ошибка при получении сообщения от Miura. Превышено время в {maxWaitTime} секунды. {(char)CR}{(char)LF}Полученные данные:{(char)CR}{(char)LF}{rawmessages}{(char)CR}{(char)LF}{(char)CR}{(char)LF}Сообщение от Miura (base64):{(char)CR}{(char)LF}{rawmessagesbase64}";
                        // The log file text is written as UTF-8, whatever code page the frames
                        // used.
                        errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                        Logger.SaveFile(moduleName, "ReceiveFullMessage_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                        return false;
                    }

                    // Чтение всех полученных данных в массив
                    receivedBytes = new byte[0];
                    while (_Stream.DataAvailable)
                    {
                        int receivedBytesCount = _Stream.Read(receivedBytesTemp, 0, receivedBytesTemp.Length);
                        messageToWrite = new byte[receivedBytes.Length + receivedBytesCount];
                        // Копирование в буфер того что до этого принимали
                        System.Array.Copy(receivedBytes, 0, messageToWrite, 0, receivedBytes.Length);
                        // Копирование в буфер того что принимали сейчас
                        System.Array.Copy(receivedBytesTemp, 0, messageToWrite, receivedBytes.Length, receivedBytesCount);
                        // Each read grows the array by copying; received frames are short, so this
                        // is a single copy in most passes.
                        receivedBytes = messageToWrite;
                        Thread.Sleep(10);
                    }

                    // Проверка, что получено подтверждение завершения связи
                    if (receivedBytes.Length == 1 && receivedBytes[0] == EOT)
                    {
                        // A lone EOT ends the message without being stored, which also lets the
                        // analyzer close the session without an L frame.
                        messageIsFull = true;
                    }

                    // Проверка, является ли полученное сообщение последней записью
                    if (receivedBytes.Length > 4 && receivedBytes[0] == STX)
                    {
                        // The L record marks the last frame. The L may sit 2, 3 or 4 bytes into
                        // the chunk, after STX and one to three bytes of frame number; for STX,
                        // '7', 'L', '|' it is at index 2.
                        if (receivedBytes[2] == 'L' && receivedBytes[3] == '|' ||
                           (receivedBytes[3] == 'L' && receivedBytes[4] == '|') ||
                           (receivedBytes[4] == 'L' && receivedBytes[5] == '|'))
                        {
                            // The matching frame is stored right here; the flag keeps the general
                            // add below from storing it twice.
                            messageIsFull = true;

                            // Это последнее сообщение
                            messages.Add(receivedBytes);
                        }
                    }

                    // Если полного сообщения еще нет - добавляем часть сообщения в лист
                    if (!messageIsFull)
                    {
                        // Every other chunk is stored, including one with no framing; STX and ETX
                        // are only checked later, during extraction.
                        messages.Add(receivedBytes);
                    }

                    // Подтверждение приема
                    _Stream.Write(byteACK, 0, 1);
                }

                // After the frame with the L record the analyzer closes its session with EOT. It is
                // read here, so that the reply sent next does not take it for the answer to its
                // first frame.
                bool eotAwaited = receivedBytes[receivedBytes.Length - 1] != EOT;
                // If the last chunk already ended with EOT, nothing more is awaited. Otherwise the
                // wait lasts up to 4 s, and only one byte is consumed, whatever it is.
                DateTime eotWaitStart = DateTime.Now;
                while (eotAwaited && !_Stream.DataAvailable && (DateTime.Now - eotWaitStart).TotalSeconds < 4)
                {
                    Thread.Sleep(10);
                }
                if (eotAwaited && _Stream.DataAvailable)
                {
                    // A single byte is taken; anything after it stays in the stream for
                    // ReadCycle's next pass.
                    _Stream.ReadByte();
                }

                // Сохранение общего сообщения
                if (options.SaveAllMessages)
                {
                    // With SaveAllMessages on, every stored chunk is logged in the same two forms
                    // as on timeout, before extraction.
                    string rawmessages = "";
                    string rawmessagesbase64 = "";
                    foreach (var message in messages)
                    {
                        if (!string.IsNullOrEmpty(rawmessagesbase64))
                        {
                            rawmessagesbase64 += $"{(char)CR}{(char)LF}";
                        }
                        rawmessagesbase64 += Convert.ToBase64String(message);

                        if (!string.IsNullOrEmpty(rawmessages))
                        {
                            rawmessages += $"{(char)CR}{(char)LF}";
                        }
                        rawmessages += Encoding.GetEncoding("Windows-1251").GetString(message);
                    }
                    errorMessage = $"Сообщение от Miura:{(char)CR}{(char)LF}{rawmessages}{(char)CR}{(char)LF}{(char)CR}{(char)LF}Сообщение от Miura (base64):{(char)CR}{(char)LF}{rawmessagesbase64}";
                    errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                    // The file name carries the time to the millisecond, so each message gets its
                    // own file.
                    Logger.SaveFile(moduleName, "ReceivedMessage_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                }

                // Преобразование списка частей для преобразования в строку
                _ReceivedMessage = "";
                // A frame that ends with ETB carries the first part of a record that the next frame
                // goes on with
                bool continuesRecord = false;
                // Extraction takes the text between the framing of each stored chunk, drops the
                // frame number, and joins the pieces. A CR starts each new record, and nothing
                // separates the continued parts of one record. Example: frames holding '1H|x' and
                // '2L|1' give 'H|x', CR, 'L|1'.
                foreach (var message in messages)
                {
                    // Поиск начала сообщения и конца
                    int startByteHL7 = -1;
                    int stopByteHL7 = -1;
                    // The last STX and the last ETX (or ETB) in the chunk win. For a chunk holding
                    // one frame, "\x02 3 R|... \x03 CS CR LF", the text sits between them. If
                    // several frames arrived in one read, only the text between the last STX and
                    // the last ETX is kept.
                    for (int i = 0; i < message.Length; i++)
                    {
                        if (message[i] == STX && i < (message.Length - 1))
                        {
                            // An STX as the last byte is ignored because no text could follow it;
                            // startByteHL7 points at the byte after STX.
                            startByteHL7 = i + 1;
                        }
                        if ((message[i] == ETX || message[i] == ETB) && i > 0)
                        {
                            // An ETX or ETB at index 0 is ignored because no text could precede
                            // it; stopByteHL7 points at the last text byte.
                            stopByteHL7 = i - 1;
                        }
                    }

                    // Если начало и конец не найдены - ошибка
                    if (startByteHL7 < 0 || stopByteHL7 < 0)
                    {
                        // A chunk with no STX or no ETX/ETB, a stray byte for example, fails the
                        // whole message. All chunks are logged and the caller gets false.
                        string rawmessages = "";
                        string rawmessagesbase64 = "";
                        foreach (var message2 in messages)
                        {
                            if (!string.IsNullOrEmpty(rawmessagesbase64))
                            {
                                rawmessagesbase64 += $"{(char)CR}{(char)LF}";
                            }
                            rawmessagesbase64 += Convert.ToBase64String(message2);

                            if (!string.IsNullOrEmpty(rawmessages))
                            {
                                rawmessages += $"{(char)CR}{(char)LF}";
                            }
                            rawmessages += Encoding.GetEncoding("Windows-1251").GetString(message2);
                        }
                        errorMessage = $"В сообщение не был найден STX или ETX{(char)CR}{(char)LF}Сообщение от Miura:{(char)CR}{(char)LF}{rawmessages}{(char)CR}{(char)LF}{(char)CR}{(char)LF}Сообщение от Miura (base64):{(char)CR}{(char)LF}{rawmessagesbase64}";
                        errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                        Logger.SaveFile(moduleName, "ReceivedMessage_WithError_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                        // Nothing is returned to the caller; the frames were already ACKed, so the
                        // analyzer regards them as delivered.
                        return false;
                    }

                    // Поиск начала в строке данных
                    for (int i = startByteHL7; i < stopByteHL7; i++)
                    {
                        // Первый символ - номер строки по модулю 8 - его тоже пропускаем
                        int numTemp;
                        // Skips the frame number. In a record's first frame every leading digit is
                        // skipped, which relies on record text beginning with a letter. In a
                        // continuation frame only the first byte is dropped, because the data that
                        // follows may itself start with digits: a continuation reading '74.2|'
                        // after STX yields '4.2|'.
                        if (!int.TryParse($"{(char)message[i]}", out numTemp) || (continuesRecord && i > startByteHL7))
                        {
                            startByteHL7 = i;
                            break;
                        }
                    }

                    // Копирование только значимой информации
                    messageToWrite = new byte[stopByteHL7 - startByteHL7 + 1];
                    // Copies through stopByteHL7 inclusive; for the range 3..7 that is 7 − 3 + 1 =
                    // 5 bytes.
                    Array.Copy(message, startByteHL7, messageToWrite, 0, messageToWrite.Length);

                    // Копирование в выходной параметр - разделяя проанализированные части возвратом каретки
                    if (!string.IsNullOrEmpty(_ReceivedMessage) && !continuesRecord)
                    {
                        // A CR separates records; none is added before the first piece or before
                        // the continuation of an ETB-split record.
                        _ReceivedMessage += $"{(char)CR}";
                    }
                    // Decoded as Windows-1251, the same code page TransformMessage uses when
                    // sending.
                    _ReceivedMessage += Encoding.GetEncoding("Windows-1251").GetString(messageToWrite);
                    // stopByteHL7 + 1 is the last ETX or ETB found, so this decides whether the
                    // next chunk continues the current record.
                    continuesRecord = message[stopByteHL7 + 1] == ETB;
                }

                // The joined text goes to ReadCycle, which hands it to DetectMessageType.
                return true;
            }
            catch (Exception exception)
            {
                // Any I/O failure, such as a closed socket or a read error, ends here; ReadCycle
                // ignores the out text whenever false is returned.
                errorMessage = $"Ошибка при получении сообщения от Miura:{(char)CR}{(char)LF}{exception.Message}";
                errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                Logger.SaveFile(moduleName, "ReceiveFullMessage_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                return false;
            }
        }
        #endregion

        #region ==================== Методы ====================
        /// <summary>
        /// Sends a reply as a series of frames and checks each answer. The text is split on CR and
        /// empty pieces are removed. TransformMessage frames each piece with row counter 1, 2, 3
        /// and so on, with an optional ENQ first and an optional EOT last. After each write except
        /// EOT it waits up to 2 s, reads everything available and requires the last byte to be ACK.
        /// A timeout, any other last byte or an exception logs a file and returns false, and the
        /// rest is not sent.
        /// </summary>
        private bool TransmitFullMessage(NetworkStream _Stream, string _Message, bool _SendENQ, bool _SendEOT)
        {
            string errorMessage = null;
            byte[] errorMessageBytes = null;

            // Список передаваемых частей сообщения
            List<byte[]> messages = new List<byte[]>();

            byte[] receivedBytesTemp = new byte[1000];

            // Разбивка входящего сообщения на части по каретке
            var strings = new List<string>(_Message.Split('\r'));

            // Удаление пустых строк
            for (int i = strings.Count - 1; i >= 0; i--)
            {
                // Drops the empty piece after a trailing CR and any produced by CR CR, so no empty
                // frame is sent. Example: 'H|x', CR, 'L|1|N', CR splits into three pieces, of
                // which two remain.
                if (string.IsNullOrEmpty(strings[i]))
                {
                    strings.Remove(strings[i]);
                }
            }

            try
            {
                // ReadCycle passes false: the reply follows the analyzer's own exchange without a
                // new ENQ.
                if (_SendENQ)
                {
                    byte[] byteENQ = new byte[1];
                    byteENQ[0] = ENQ;
                    messages.Add(byteENQ);
                }

                // Формирование всех сообщений
                int rowCounter = 1;
                // Row numbers start at 1 and are reduced modulo 8 inside TransformMessage, so the
                // eighth row carries 0 and the ninth 1 again.
                foreach (var item in strings)
                {
                    byte[] bytes;
                    TransformMessage(item, rowCounter++, out bytes);
                    messages.Add(bytes);
                }

                // Добавление завершения сообщения
                if (_SendEOT)
                {
                    byte[] byteEOT = new byte[1];
                    byteEOT[0] = EOT;
                    // Added only when asked for; ReadCycle always asks, closing the reply session.
                    messages.Add(byteEOT);
                }

                // Сохранение общего сообщения
                if (options.SaveAllMessages)
                {
                    // With SaveAllMessages on, the outgoing frames are logged before anything is
                    // written, so the file exists even when the send fails.
                    string rawmessages = "";
                    string rawmessagesbase64 = "";
                    foreach (var message in messages)
                    {
                        if (!string.IsNullOrEmpty(rawmessagesbase64))
                        {
                            rawmessagesbase64 += $"{(char)CR}{(char)LF}";
                        }
                        rawmessagesbase64 += Convert.ToBase64String(message);

                        if (!string.IsNullOrEmpty(rawmessages))
                        {
                            rawmessages += $"{(char)CR}{(char)LF}";
                        }
                        rawmessages += Encoding.GetEncoding("Windows-1251").GetString(message);
                    }
                    errorMessage = $"Сообщение к Miura:{(char)CR}{(char)LF}{rawmessages}{(char)CR}{(char)LF}{(char)CR}{(char)LF}Сообщение к Miura (base64):{(char)CR}{(char)LF}{rawmessagesbase64}";
                    errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                    Logger.SaveFile(moduleName, "TranmitingMessage_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                }

                // Передача сообщения
                for (int i = 0; i < messages.Count; i++)
                {
                    byte[] bytes = messages[i];
                    // Frames are written strictly in order; each must be ACKed before the next one
                    // goes out.
                    _Stream.Write(bytes, 0, bytes.Length);

                    // Для байта EOT нет подтверждения отправки
                    if (bytes.Length == 1 && bytes[0] == EOT)
                    {
                        // EOT comes last, so skipping its wait lets the loop end and the method
                        // return true.
                        continue;
                    }

                    // Ожидание поступления подтверждения приема
                    DateTime waitStart = DateTime.Now;
                    // Seconds allowed for each answer; a slower ACK fails the whole send.
                    int maxWaitTime = 2;
                    while (!_Stream.DataAvailable)
                    {
                        TimeSpan waited = DateTime.Now - waitStart;
                        if (waited.TotalSeconds > maxWaitTime)
                        {
                            break;
                        }
                        Thread.Sleep(10);
                    }
                    // No answer in time: the log names the index of the unanswered item, counting
                    // any ENQ as index 0, and the rest is not sent.
                    if (!_Stream.DataAvailable)
                    {
                        // Подтверждение не поступило за отведенное время - ошибка
                        errorMessage = $"Ошибка при получении подтверждения получения сообщения от Miura. Превышено время в {maxWaitTime} секунды. Строка сообщения: {i}{(char)CR}{(char)LF}Отправляемые данные:{(char)CR}{(char)LF}{_Message}";
                        errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                        Logger.SaveFile(moduleName, "TransmitFullMessage_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                        return false;
                    }

                    // Чтение всех полученных данных в массив
                    byte[] receivedBytes = new byte[0];
                    while (_Stream.DataAvailable)
                    {
                        // Reads all buffered bytes, so an answer that arrives in pieces within one
                        // burst is judged as a whole.
                        int receivedBytesCount = _Stream.Read(receivedBytesTemp, 0, receivedBytesTemp.Length);
                        byte[] messageToWrite = new byte[receivedBytes.Length + receivedBytesCount];
                        // Копирование в буфер того что до этого принимали
                        System.Array.Copy(receivedBytes, 0, messageToWrite, 0, receivedBytes.Length);
                        // Копирование в буфер того что принимали сейчас
                        System.Array.Copy(receivedBytesTemp, 0, messageToWrite, receivedBytes.Length, receivedBytesCount);
                        receivedBytes = messageToWrite;
                        Thread.Sleep(10);
                    }

                    // Проверка, что получил подтверждение - если последний полученный байт не ACK - ошибка
                    if (receivedBytes[receivedBytes.Length - 1] != ACK)
                    {
                        // Only the last byte counts: any bytes followed by ACK pass, and anything
                        // that does not end in ACK fails.
                        errorMessage = $"Ошибка при получении подтверждения получения сообщения от Miura, в ответе отсутствует ACK. Строка сообщения: {i}{(char)CR}{(char)LF}Отправляемые данные:{(char)CR}{(char)LF}{Encoding.GetEncoding("Windows-1251").GetString(bytes)}{(char)CR}{(char)LF}Полученный ответ: {Encoding.GetEncoding("Windows-1251").GetString(receivedBytes)}{(char)CR}{(char)LF}Полученный ответ (base64): {Convert.ToBase64String(receivedBytes)}";
                        errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                        Logger.SaveFile(moduleName, "TransmitFullMessage_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                        return false;
                    }
                }

                // Every item was written and every frame got an ACK.
                return true;
            }
            catch (Exception exception)
            {
                errorMessage = $"Ошибка при отправке сообщения Miura:{(char)CR}{(char)LF}{exception.Message}";
                errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                Logger.SaveFile(moduleName, "TransmitFullMessage_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                return false;
            }
        }

        /// <summary>
        /// Builds one outgoing frame: STX, the row counter modulo 8 as a digit, the record text in
        /// Windows-1251, ETX, two hex checksum characters, CR and LF. The checksum is the byte sum
        /// of digit and text plus ETX, kept modulo 256. Example: row 1 with text 'H|\^&amp;' sums
        /// 49+72+124+92+94+38 = 469, plus 3 = 472, minus 256 = 216 = 0xD8, so the frame is STX,
        /// '1H|\^&amp;', ETX, 'D', '8', CR, LF: 12 bytes.
        /// </summary>
        private bool TransformMessage(string _MessageRowString, int _RowCounter, out byte[] _RowBytes)
        {
            // Set before anything else so the out parameter is assigned on every path.
            _RowBytes = new byte[0];

            // Добавление счетчика строк сообщения
            string messageprepared = $"{_RowCounter % 8}{_MessageRowString}";

            // Преобразование строки в массив byte, используя оригинальную кодировку
            byte[] bytesInOriginalEncoding = System.Text.Encoding.UTF8.GetBytes(messageprepared);
            // Characters that Windows-1251 cannot hold are replaced by the encoding's fallback
            // character before the checksum is taken.
            bytesInOriginalEncoding = System.Text.Encoding.Convert(System.Text.Encoding.UTF8, System.Text.Encoding.GetEncoding("Windows-1251"), bytesInOriginalEncoding);

            // Подсчет контрольной суммы имеющегося сообщения - складываем все байты
            byte sumOfAllBytes = 0;
            foreach (var item in bytesInOriginalEncoding)
            {
                // Byte addition wraps in the default unchecked context, which yields the sum
                // modulo 256.
                sumOfAllBytes += item;
            }

            // Добавление к сумме признака конца сообщения - 0x03
            sumOfAllBytes += (byte)3;

            // Преобразование суммы в 16-ти ричный целочисленный тект
            string hexRepresent = BitConverter.ToString(new byte[] { sumOfAllBytes }).ToUpper();

            // Формирование всего сообщения
            _RowBytes = new byte[1 + bytesInOriginalEncoding.Length + 1 + 2 + 2];
            _RowBytes[0] = STX;// Символ 2 в начале передачи
            // The text fills indices 1 through length − 6, right after STX and before ETX.
            System.Array.Copy(bytesInOriginalEncoding, 0, _RowBytes, 1, bytesInOriginalEncoding.Length);
            _RowBytes[_RowBytes.Length - 5] = ETX;// Символ 3 в конце передачи
            _RowBytes[_RowBytes.Length - 4] = (byte)hexRepresent[0];// Подсчитанная ранее сумма в виде 16-тиричного целочисленного числа первый байт
            _RowBytes[_RowBytes.Length - 3] = (byte)hexRepresent[1];// Подсчитанная ранее сумма в виде 16-тиричного целочисленного числа второй байт
            _RowBytes[_RowBytes.Length - 2] = CR;// Окончательные символы в конце передачи 
            _RowBytes[_RowBytes.Length - 1] = LF;// Окончательные символы в конце передачи 

            return true;
        }

        /// <summary>
        /// Converts the record text to XML through HL7Convert and picks the type by which tags
        /// exist under the first HL7Message element, in a fixed order. Any R tag means Results.
        /// Otherwise any Q tag means AllSamplesQuery when the first Q.2 text is exactly ALL, and
        /// SampleQuery when it is not. Otherwise an H tag under a root with only one child means
        /// TestConnection. Anything else, and any parse failure, is logged and returns false.
        /// Example: H, Q and L records with barcode 00123 in Q.2 give SampleQuery.
        /// </summary>
        private bool DetectMessageType(ref string _Message, out MessageType _MessageType)
        {
            string errorMessage = string.Empty;
            byte[] errorMessageBytes = null;

            // Assigned first so the out parameter holds Unknown on the false path.
            _MessageType = MessageType.Unknown;
            try
            {
                // Converter output is loaded into an XmlDocument; malformed output throws here and
                // leads to the catch.
                string xmlMessageTempStr = HL7Convert.HL7_to_XML(_Message, "UTF-8");
                XmlDocument xmlMessageTemp = new XmlDocument();
                xmlMessageTemp.LoadXml(xmlMessageTempStr);

                // Преобразование в ХМЛ
                XmlElement mainElement = null;
                // Only the first HL7Message element is used; any further ones are ignored.
                foreach (XmlElement item in xmlMessageTemp.GetElementsByTagName("HL7Message"))
                {
                    mainElement = item;
                    break;
                }
                if (mainElement == null)
                {
                    throw new Exception("Не удалось найти корневой элемент сообщения HL7");
                }

                // Определение резульатов - если есть особый тег
                if (mainElement.GetElementsByTagName("R").Count > 0)
                {
                    // Results take priority even when the same message also holds Q records,
                    // because this test comes first.
                    _MessageType = MessageType.Results;

                    // Если нужно сохранять все сообщения - все сохраняем
                    if (options.SaveAllMessages)
                    {
                        errorMessageBytes = Encoding.UTF8.GetBytes("Сообщение определено как результаты");
                        Logger.SaveFile(moduleName, "Message_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref errorMessageBytes);
                    }
                    return true;
                }

                // Определение запроса по баркоду или запроса по всем образцам
                if (mainElement.GetElementsByTagName("Q").Count > 0)
                {
                    // И, не важно, что запрашивают - все запрашивают штрихкод 
                    XmlNodeList barcodeNodeList = mainElement.GetElementsByTagName("Q.2");
                    // A query without Q.2 is an error, not a query for all samples.
                    if (barcodeNodeList.Count == 0)
                    {
                        throw new Exception("Не удалось найти элемент с баркодом образца");
                    }
                    // Case-sensitive exact match: 'all' or 'ALL ' count as single-sample queries.
                    if (barcodeNodeList[0].InnerText == "ALL")
                    {
                        _MessageType = MessageType.AllSamplesQuery;

                        // Если нужно сохранять все сообщения - все сохраняем
                        if (options.SaveAllMessages)
                        {
                            errorMessageBytes = Encoding.UTF8.GetBytes("Сообщение определено как запрос данных по всем имеющимся образцам");
                            Logger.SaveFile(moduleName, "Message_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref errorMessageBytes);
                        }
                    }
                    else
                    {
                        _MessageType = MessageType.SampleQuery;

                        // Если нужно сохранять все сообщения - все сохраняем
                        if (options.SaveAllMessages)
                        {
                            errorMessageBytes = Encoding.UTF8.GetBytes("Сообщение определено как запрос данных по образцу");
                            Logger.SaveFile(moduleName, "Message_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref errorMessageBytes);
                        }
                    }
                    // Both query kinds return here, so the header test below is never reached for
                    // them.
                    return true;
                }

                // Определение запроса проверки подключения
                if (mainElement.GetElementsByTagName("H").Count > 0 && mainElement.ChildNodes.Count == 1)
                {
                    // Only a message made of nothing but a header record qualifies.
                    _MessageType = MessageType.TestConnection;

                    // Если нужно сохранять все сообщения - все сохраняем
                    if (options.SaveAllMessages)
                    {
                        errorMessageBytes = Encoding.UTF8.GetBytes("Сообщение определено как запрос проверки связи");
                        Logger.SaveFile(moduleName, "Message_diagnostic_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref errorMessageBytes);
                    }
                    return true;
                }

                // Unknown messages go through the catch as well, so their text lands in the error
                // file and the method returns false rather than true with Unknown.
                throw new Exception("Неизвестный тип сообщения" + (char)CR + (char)LF + _Message);
            }
            catch (Exception exception)
            {
                errorMessage = $"Ошибка при попытке определения типа сообщения от Miura:{(char)CR}{(char)LF}{exception.Message}";
                errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                Logger.SaveFile(moduleName, "DetectMessageType_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                // The caller tells nothing apart between an unknown type and a parse failure; both
                // lead to the same request log.
                return false;
            }
        }

        /// <summary>
        /// Answers a single-sample query. It reads the barcode from the first Q.2 and asks
        /// OnOrderContainerRequest for the container. It then builds H, one P, one O per rate id
        /// and L with L.2 = N as XML, and HL7Convert turns that back into record text. It returns
        /// false with no reply when the handler succeeds but finds no container. Every exception,
        /// including a missing handler or one that returns false, is logged and replaced by a reply
        /// with only H and L, where L.2 = I, and the method returns true.
        /// </summary>
        private bool GetSampleInfoFromDB_10910_01F(ref string _MessageFromMiura, out string _MessageToMiura)
        {
            _MessageToMiura = string.Empty;

            string errorMessage = null;
            byte[] errorMessageBytes = null;
            try
            {
                string barcode;

                string messageFromAnalyzer = HL7Convert.HL7_to_XML(_MessageFromMiura, "UTF-8");
                XmlDocument messageFromAnalyzerXML = new XmlDocument();
                messageFromAnalyzerXML.LoadXml(messageFromAnalyzer);

                // Преобразование в ХМЛ
                XmlElement mainElement = null;
                foreach (XmlElement item in messageFromAnalyzerXML.GetElementsByTagName("HL7Message"))
                {
                    mainElement = item;
                    break;
                }
                if (mainElement == null)
                {
                    throw new Exception("Не удалось найти корневой элемент сообщения HL7");
                }

                // И, не важно, что запрашивают - все запрашивают штрихкод 
                XmlNodeList barcodeNodeList = mainElement.GetElementsByTagName("Q.2");
                if (barcodeNodeList.Count == 0)
                {
                    throw new Exception("Не удалось найти элемент с баркодом образца");
                }
                // The barcode is echoed back in each O record of the reply.
                barcode = barcodeNodeList[0].InnerText;

                // Определение всех данных с запрошенным штрихкодом в БД
                if (OnOrderContainerRequest == null)
                {
                    // The message written to the log is also the text of the thrown exception, so
                    // the catch's own log repeats it.
                    errorMessageBytes = System.Text.Encoding.UTF8.GetBytes("Внутренняя ошибка: служба не отслеживает событие запроса информации о контейнере по его номеру");
                    Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref errorMessageBytes);
                    throw new Exception(System.Text.Encoding.UTF8.GetString(errorMessageBytes));
                }
                OrderContainerInfo orderContainer = null;
                string message;
                // A false result is turned into an exception so that the catch builds the
                // header-and-terminator reply.
                if (OnOrderContainerRequest != null && !OnOrderContainerRequest.Invoke(barcode, out orderContainer, out message))
                {
                    errorMessageBytes = System.Text.Encoding.UTF8.GetBytes("Не удалось получить информацию о контейнере из БД");
                    Logger.SaveFile(moduleName, "Message_ack_error_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref errorMessageBytes);
                    throw new Exception(System.Text.Encoding.UTF8.GetString(errorMessageBytes));
                }

                // В случае если баркода нет в БД - вообще ничего не отправляем
                if (orderContainer == null)
                {
                    // No container: nothing is transmitted, not even the fallback reply.
                    return false;
                }

                // Формирование сообщения - ответа
                XmlDocument xmlDocument = XmlCreator.CreateXMLDocument();

                // Заголовок отчета
                // Заполнение тегов для заголовка
                XmlCreator.AddToXmlDocument(xmlDocument, "H", null);// &#10;H|\^&|||||||||||P||20190420113333||20150820141604
                XmlCreator.AddToXmlDocument(xmlDocument, "H.1", "|");
                XmlCreator.AddToXmlDocument(xmlDocument, "H.2", @"\^&");
                XmlCreator.AddToXmlDocument(xmlDocument, "H.5", "LIS");
                XmlCreator.AddToXmlDocument(xmlDocument, "H.12", "P");
                XmlCreator.AddToXmlDocument(xmlDocument, "H.13", "LIS2-A2");
                // H.14 holds the sending time to the second.
                XmlCreator.AddToXmlDocument(xmlDocument, "H.14", DateTime.Now.ToString(@"yyyyMMddHHmmss"));

                // Данные пациента
                // Заполнение тегов для каждого пациента
                XmlCreator.AddToXmlDocument(xmlDocument, "P", null);
                XmlCreator.AddToXmlDocument(xmlDocument, "P.1", "1");
                // Patient data comes from the container; P.1 is fixed at 1, as this reply has one
                // patient.
                XmlCreator.AddToXmlDocument(xmlDocument, "P.3", orderContainer.PatientId.ToString());
                XmlCreator.AddToXmlDocument(xmlDocument, "P.5.1", orderContainer.PatientSName);
                XmlCreator.AddToXmlDocument(xmlDocument, "P.5.2", orderContainer.PatientName);
                XmlCreator.AddToXmlDocument(xmlDocument, "P.7", orderContainer.PatientBirthdate.ToString("yyyyMMdd"));
                // Only 'Ж' maps to F; any other value, null included, becomes M.
                XmlCreator.AddToXmlDocument(xmlDocument, "P.8", orderContainer.PatientSex == "Ж" ? "F" : "M");
                XmlCreator.AddToXmlDocument(xmlDocument, "P.34", "A");

                // Информация об образце
                // Заполнение тегов для образца
                // Отправка настроек для каждого теста по одному элементу O
                int numberINOrder = 1;
                // One O per rate id, in list order, numbered from 1. Example: RateIdList {5, 9},
                // with only 5 configured, gives O.1 = 1 and 2, and O.4.4 holds the configured
                // device code for 5 and 'unknown' for 9.
                foreach (int rateId in orderContainer.RateIdList)
                {
                    // First configured association with this RateId; later duplicates are ignored.
                    var searchResult = options.DeviceRatesCodes.Where(x => x.RateId == rateId).FirstOrDefault();

                    XmlCreator.AddToXmlDocument(xmlDocument, "O", null);// O|1|00123^^1||^^^9^^R||||||||||||||Q||||||||A
                    XmlCreator.AddToXmlDocument(xmlDocument, "O.1", numberINOrder.ToString());
                    numberINOrder++;
                    XmlCreator.AddToXmlDocument(xmlDocument, "O.2", barcode);
                    // A rate id with no configured device code is still sent, with 'unknown' as
                    // its code.
                    XmlCreator.AddToXmlDocument(xmlDocument, "O.4.4", searchResult != null ? searchResult.RateDeviceCode : "unknown");
                    XmlCreator.AddToXmlDocument(xmlDocument, "O.5", "R");
                    XmlCreator.AddToXmlDocument(xmlDocument, "O.6", orderContainer.OrderDate.ToString("yyyyMMddHHmmss"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "O.11", "A");
                    XmlCreator.AddToXmlDocument(xmlDocument, "O.25", "Q");
                    // Adds an O.30 entry with no value, as the O record is built up to that field.
                    XmlCreator.AddToXmlDocument(xmlDocument, "O.30", null);
                }

                // Заполнение тегов для концовки отчета
                XmlCreator.AddToXmlDocument(xmlDocument, "L", null);// &#10;L|1|N
                XmlCreator.AddToXmlDocument(xmlDocument, "L.1", "1");
                XmlCreator.AddToXmlDocument(xmlDocument, "L.2", "N");

                // Сохранение данных в строку
                MemoryStream mem = new MemoryStream();
                // The document is saved to memory and read back as one string, the form XML_to_HL7
                // takes.
                xmlDocument.Save(mem);
                mem.Position = 0;
                StreamReader streamReader = new StreamReader(mem);
                string xmlInString = streamReader.ReadToEnd();
                streamReader.Close();

                // Формирование строки сообщения в соответствии с протоколом HL7
                _MessageToMiura = HL7Convert.XML_to_HL7(xmlInString);
                // True tells ReadCycle to transmit this text.
                return true;
            }
            catch (Exception exception)
            {
                // The log keeps both the exception text and the original query.
                errorMessage = $"Ошибка при получении из БД информации о пациенте и о требуемых анализах:{(char)CR}{(char)LF}{exception.Message}{(char)CR}{(char)LF}{(char)CR}{(char)LF}Сообщение от Miura:{(char)CR}{(char)LF}{_MessageFromMiura}";
                errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                Logger.SaveFile(moduleName, "GetSampleInfoFromDB_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);

                #region ==================== Формирование пустого ответного сообщения ====================
                // Формирование сообщения - пустого ответа
                XmlDocument xmlDocumentTemp = XmlCreator.CreateXMLDocument();

                // Заголовок отчета
                // Заполнение тегов для заголовка
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H", null);// &#10;H|\^&|||||||||||P||20190420113333||20150820141604
                // Same header as the normal reply, with no P or O records after it.
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.1", "|");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.2", @"\^&");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.5", "LIS");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.12", "P");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.13", "LIS2-A2");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.14", DateTime.Now.ToString(@"yyyyMMddHHmmss"));

                // Заполнение тегов для концовки отчета
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "L", null);// &#10;L|1|N
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "L.1", "1");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "L.2", "I");

                // Сохранение данных в строку
                MemoryStream memTemp = new MemoryStream();
                xmlDocumentTemp.Save(memTemp);
                memTemp.Position = 0;
                StreamReader streamReaderTemp = new StreamReader(memTemp);
                string xmlInStringTemp = streamReaderTemp.ReadToEnd();
                streamReaderTemp.Close();

                // Формирование строки сообщения в соответствии с протоколом HL7
                string messageToMiuraTemp = HL7Convert.XML_to_HL7(xmlInStringTemp);
                _MessageToMiura = messageToMiuraTemp;
                // Returning true makes ReadCycle transmit the fallback, so the analyzer's query is
                // answered even on failure.
                return true;
                #endregion
            }
        }

        /// <summary>
        /// Answers a query for all samples. It asks OnAllOrderContainersRequest for every container
        /// and writes one P per container, each followed by its O records, between H and L. A
        /// missing handler, a false result, an empty list or any other exception all lead to the
        /// same header-and-terminator fallback as the single query, and both paths return true.
        /// </summary>
        private bool GetAllSamplesInfoFromDB_10910_01F(ref string _MessageFromMiura, out string _MessageToMiura)
        {
            _MessageToMiura = string.Empty;

            string errorMessage = null;
            byte[] errorMessageBytes = null;
            try
            {
                // The conversion result is not kept; text that cannot be converted still throws
                // and leads to the fallback reply.
                HL7Convert.HL7_to_XML(_MessageFromMiura, "UTF-8");

                // Заполнение данных о всех пациентах
                if (OnAllOrderContainersRequest == null)
                {
                    // Without a handler there is no data source, so this goes straight to the
                    // fallback.
                    throw new Exception("Внутренняя ошибка: служба не отслеживает событие запроса информации о всех контейнерах");
                }
                List<OrderContainerInfo> orderContainerInfoList;
                string message;
                if (!OnAllOrderContainersRequest.Invoke(out orderContainerInfoList, out message))
                {
                    // The handler's message is carried into the exception text and so into the
                    // error file.
                    throw new Exception("Не удалось получить информацию о всех контейнерах: " + message);
                }

                // В случае если не найден ни один контейнер - вообще сообщение не отправляем
                if (orderContainerInfoList.Count == 0)
                {
                    // An empty list is treated as an error, so the analyzer receives the fallback
                    // rather than nothing.
                    throw new Exception("Нет данных для передачи анализатору");
                }

                // Формирование ответного сообщения
                XmlDocument xmlDocument = XmlCreator.CreateXMLDocument();

                // Заголовок отчета
                // Заполнение тегов для заголовка
                XmlCreator.AddToXmlDocument(xmlDocument, "H", null);// &#10;H|\^&|||||||||||P||20190420113333||20150820141604
                XmlCreator.AddToXmlDocument(xmlDocument, "H.1", "|");
                // The regular string "\\^&" is the same text as the verbatim @"\^&" used in the
                // single-sample reply.
                XmlCreator.AddToXmlDocument(xmlDocument, "H.2", "\\^&");
                XmlCreator.AddToXmlDocument(xmlDocument, "H.5", "LIS");
                XmlCreator.AddToXmlDocument(xmlDocument, "H.12", "P");
                XmlCreator.AddToXmlDocument(xmlDocument, "H.13", "LIS2-A2");
                XmlCreator.AddToXmlDocument(xmlDocument, "H.14", DateTime.Now.ToString(@"yyyyMMddHHmmss"));

                // Данные пациентов
                // Заполнение тегов для каждого пациента
                int numberMainOrder = 1;
                // P.1 counts patients and O.1 counts orders across the whole message without
                // restarting per patient. Example: containers with 2 and 1 tests give P.1 = 1, 2
                // and O.1 = 1, 2, 3.
                int numberOneOrder = 1;
                foreach (var orderContainer in orderContainerInfoList)
                {
                    XmlCreator.AddToXmlDocument(xmlDocument, "P", null);
                    // P.1 is the patient's position in the reply, counting from 1.
                    XmlCreator.AddToXmlDocument(xmlDocument, "P.1", numberMainOrder.ToString());
                    XmlCreator.AddToXmlDocument(xmlDocument, "P.3", orderContainer.PatientId.ToString());
                    XmlCreator.AddToXmlDocument(xmlDocument, "P.5.1", orderContainer.PatientSName);
                    XmlCreator.AddToXmlDocument(xmlDocument, "P.5.2", orderContainer.PatientName);
                    XmlCreator.AddToXmlDocument(xmlDocument, "P.7", orderContainer.PatientBirthdate.ToString("yyyyMMdd"));
                    XmlCreator.AddToXmlDocument(xmlDocument, "P.8", orderContainer.PatientSex == "Ж" ? "F" : "M");
                    XmlCreator.AddToXmlDocument(xmlDocument, "P.34", "A");
                    numberMainOrder++;

                    // Требуемые анализы
                    // Заполнение тегов для каждого теста
                    foreach (int rateId in orderContainer.RateIdList)
                    {
                        var searchResult = options.DeviceRatesCodes.Where(x => x.RateId == rateId).FirstOrDefault();

                        XmlCreator.AddToXmlDocument(xmlDocument, "O", null);// O|1|00123^^1||^^^9^^R||||||||||||||Q||||||||A
                        XmlCreator.AddToXmlDocument(xmlDocument, "O.1", numberOneOrder.ToString());
                        numberOneOrder++;
                        // Here the specimen id is each container's own number, as no single
                        // barcode was queried.
                        XmlCreator.AddToXmlDocument(xmlDocument, "O.2", orderContainer.OrderConNum);
                        XmlCreator.AddToXmlDocument(xmlDocument, "O.4.4", searchResult != null ? searchResult.RateDeviceCode : "unknown");
                        XmlCreator.AddToXmlDocument(xmlDocument, "O.5", "R");
                        XmlCreator.AddToXmlDocument(xmlDocument, "O.6", orderContainer.OrderDate.ToString("yyyyMMddHHmmss"));
                        // When a fill date exists, another O.6 entry holding that time follows the
                        // order date.
                        if (orderContainer.OrderContFillDate != null)
                        {
                            XmlCreator.AddToXmlDocument(xmlDocument, "O.6", orderContainer.OrderContFillDate.Value.ToString("yyyyMMddHHmmss"));
                        }
                        XmlCreator.AddToXmlDocument(xmlDocument, "O.11", "A");
                        XmlCreator.AddToXmlDocument(xmlDocument, "O.25", "Q");
                        XmlCreator.AddToXmlDocument(xmlDocument, "O.30", null);
                    }
                }

                // Заполнение тегов для концовки отчета
                XmlCreator.AddToXmlDocument(xmlDocument, "L", null);// &#10;L|1|N
                XmlCreator.AddToXmlDocument(xmlDocument, "L.1", "1");
                XmlCreator.AddToXmlDocument(xmlDocument, "L.2", "N");

                // Сохранение данных в строку
                MemoryStream mem = new MemoryStream();
                xmlDocument.Save(mem);
                mem.Position = 0;
                StreamReader streamReader = new StreamReader(mem);
                string xmlInString = streamReader.ReadToEnd();
                streamReader.Close();

                // Формирование строки сообщения в соответствии с протоколом HL7
                string messageToMiura = HL7Convert.XML_to_HL7(xmlInString);
                _MessageToMiura = messageToMiura;
                // Reached only with at least one container in the reply.
                return true;
            }
            catch (Exception exception)
            {
                errorMessage = $"Ошибка при получении из БД информации о пациенте и о требуемых анализах:{(char)CR}{(char)LF}{exception.Message}{(char)CR}{(char)LF}{(char)CR}{(char)LF}Сообщение от Miura:{(char)CR}{(char)LF}{_MessageFromMiura}";
                errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                Logger.SaveFile(moduleName, "GetAllSamplesInfoFromDB_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);

                #region ==================== Формирование пустого ответного сообщения ====================
                // Формирование сообщения - пустого ответа
                XmlDocument xmlDocumentTemp = XmlCreator.CreateXMLDocument();

                // Заголовок отчета
                // Заполнение тегов для заголовка
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H", null);// &#10;H|\^&|||||||||||P||20190420113333||20150820141604
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.1", "|");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.2", "\\^&");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.5", "LIS");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.12", "P");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.13", "LIS2-A2");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "H.14", DateTime.Now.ToString(@"yyyyMMddHHmmss"));

                // Заполнение тегов для концовки отчета
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "L", null);// &#10;L|1|N
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "L.1", "1");
                XmlCreator.AddToXmlDocument(xmlDocumentTemp, "L.2", "I");

                // Сохранение данных в строку
                MemoryStream memTemp = new MemoryStream();
                xmlDocumentTemp.Save(memTemp);
                memTemp.Position = 0;
                StreamReader streamReaderTemp = new StreamReader(memTemp);
                string xmlInStringTemp = streamReaderTemp.ReadToEnd();
                streamReaderTemp.Close();

                // Формирование строки сообщения в соответствии с протоколом HL7
                string messageToMiuraTemp = HL7Convert.XML_to_HL7(xmlInStringTemp);
                _MessageToMiura = messageToMiuraTemp;
                return true;
                #endregion
            }
        }

        /// <summary>
        /// Turns a results message into result objects keyed by barcode. The root's children are
        /// walked in order: an O record sets the current barcode from O.2, and each following R
        /// record adds one value (code R.2.4, value R.3, optional time R.12) to that barcode's
        /// object. The device code is mapped through options.DeviceRatesCodes to a result field
        /// name, and the value, rounded to one decimal, goes into the field of that name. After the
        /// walk, OnResultReceived fires once per barcode; an error logs the message and fires
        /// nothing.
        /// </summary>
        private bool ParseResults_10910_01F(ref string _MessageFromMiura)
        {
            string errorMessage = null;
            byte[] errorMessageBytes = null;
            try
            {
                // Список полученных результатов
                Dictionary<string, AnalyzerDriver_Biochemical_Miura200_Results> resultsList = new Dictionary<string, AnalyzerDriver_Biochemical_Miura200_Results>();

                // Преобразование пришедшего сообщения к виду XML
                string messageFromAnalyzer = HL7Convert.HL7_to_XML(_MessageFromMiura, "UTF-8");
                XmlDocument messageFromAnalyzerXML = new XmlDocument();
                messageFromAnalyzerXML.LoadXml(messageFromAnalyzer);

                // Преобразование в ХМЛ
                var messageFromAnalyzerElements = messageFromAnalyzerXML.GetElementsByTagName("HL7Message");
                // The converter found no message root, so there is nothing to walk.
                if (messageFromAnalyzerElements.Count == 0)
                {
                    throw new Exception("Не удалось найти корневой элемент сообщения HL7");
                }
                // Only the first root element is walked.
                XmlElement mainElement = (XmlElement)messageFromAnalyzerElements[0];

                // Пробег по дочерним элементам
                string barcode = null;
                // Only direct children are visited, so record order decides which barcode an R
                // belongs to.
                foreach (XmlElement item in mainElement.ChildNodes)
                {
                    // Блок с информацией об образце - содержит тип O
                    if (item.Name == "O")
                    {
                        // Поиск элемента
                        XmlNodeList barcodeNodes = item.GetElementsByTagName("O.2");
                        // An O record without O.2 fails the whole message rather than leaving the
                        // old barcode in force.
                        if (barcodeNodes.Count == 0)
                        {
                            throw new Exception("Не удалось найти баркод в элементе типа O");
                        }
                        // Stays in force for all R records until the next O.
                        barcode = barcodeNodes[0].InnerText;
                        continue;
                    }

                    // Блок с информацией о резульатах тестов - содержит тип R
                    if (item.Name != "R")
                    {
                        // H, P, L and any other records are skipped.
                        continue;
                    }

                    // Получение кода теста в приборе
                    // К данному моменту баркод должен быть найден
                    XmlNodeList resultNodes = item.GetElementsByTagName("R.2.4");
                    // An R without R.2.4 fails the whole message, including results already
                    // gathered.
                    if (resultNodes.Count == 0)
                    {
                        throw new Exception("Не удалось найти код теста в элементе типа R");
                    }
                    // Device test code, looked up in DeviceRatesCodes below.
                    string rateDeviceCode = resultNodes[0].InnerText;

                    // Получение результата теста 
                    // К данному моменту баркод должен быть найден
                    resultNodes = item.GetElementsByTagName("R.3");
                    if (resultNodes.Count == 0)
                    {
                        throw new Exception("Не удалось найти значение теста в элементе типа R");
                    }
                    // The raw value text, later passed to RoundValue.
                    string rateDeviceValue = resultNodes[0].InnerText;

                    // Выборка даты выполнения анализов, если она есть
                    DateTime? resultDate = null;
                    resultNodes = item.GetElementsByTagName("R.12");
                    // Parsed only in the exact form yyyyMMddHHmmss with the invariant culture; any
                    // other text is ignored and the time set below is kept.
                    if (resultNodes.Count > 0 && !string.IsNullOrEmpty(resultNodes[0].InnerText) && DateTime.TryParseExact(resultNodes[0].InnerText, @"yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime resultDateTemp))
                    {
                        resultDate = resultDateTemp;
                    }

                    // Требуемые настройки создания результатов
                    bool needResultCreation = false;
                    bool needResultSend = false;

                    // Поиск результата для заполнения 
                    AnalyzerDriver_Biochemical_Miura200_Results analyzerDriver_Biochemical_Miura200_ResultItem = null;
                    // R records before any O have a null barcode and are grouped under the
                    // empty-string key.
                    if (resultsList.ContainsKey(barcode ?? ""))
                    {
                        analyzerDriver_Biochemical_Miura200_ResultItem = resultsList[barcode ?? ""];
                        // An existing object is updated in place, so later R records of the same
                        // barcode add fields to it, and a later parsable R.12 overwrites DATETIME.
                        needResultCreation = false;
                    }

                    // Если не найден, то новый
                    else
                    {
                        analyzerDriver_Biochemical_Miura200_ResultItem = new AnalyzerDriver_Biochemical_Miura200_Results();
                        // The new object is only a candidate; it is kept below only if this R sets
                        // a field.
                        needResultCreation = true;
                    }
                    // BARCODE stays null for the empty-key group; only the dictionary key uses the
                    // empty string.
                    analyzerDriver_Biochemical_Miura200_ResultItem.BARCODE = barcode;
                    if (resultDate != null)
                    {
                        analyzerDriver_Biochemical_Miura200_ResultItem.DATETIME = resultDate.Value;
                    }

                    // Если не было указано выполнение анализа - указываем текущее время
                    if (analyzerDriver_Biochemical_Miura200_ResultItem.DATETIME == DateTime.MinValue)
                    {
                        // An object still at DateTime.MinValue gets the current time, so every
                        // raised object carries a time; a later R.12 can still replace it.
                        analyzerDriver_Biochemical_Miura200_ResultItem.DATETIME = DateTime.Now;
                    }

                    // Заполнение данных результата - текстового или числового - определение кода параметра
                    string rateResultCode = null;
                    // Find returns the first association with this device code; with none,
                    // rateResultCode stays null and no field below matches.
                    AnalyzerDriver_Biochemical_Miura200_Options.RateDeviceResultAssociation searchResult = options.DeviceRatesCodes.Find(x => x.RateDeviceCode == rateDeviceCode);
                    if (searchResult != null)
                    {
                        rateResultCode = searchResult.RateResultCode;
                    }

                    // Определение полей - результатов анализов
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ALBUMIN_BCG))
                    {
                        // Each test compares the configured result code with a property name
                        // through nameof, so renaming a property changes the code it answers to.
                        // Example: a code mapped to GLUCOSE_PAP with value '5.46' stores '5.5'.
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ALBUMIN_BCG = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ALT_GPT_SL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ALT_GPT_SL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.AMYLASE))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.AMYLASE = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.AST_GPT_SL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.AST_GPT_SL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.URIC_ACID))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.URIC_ACID = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.DIRECT_BILIRUBIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.DIRECT_BILIRUBIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.TOTAL_BILIRUBIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.TOTAL_BILIRUBIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CALCIUM_ARSENAZO))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CALCIUM_ARSENAZO = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CHLORIDE))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CHLORIDE = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CHOLESTEROL_PAP))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CHOLESTEROL_PAP = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CK_NAC_SL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CK_NAC_SL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CK_MB_SL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CK_MB_SL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CREATININE))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CREATININE = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.GAMMA_GT_SL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.GAMMA_GT_SL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.GLUCOSE_PAP))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.GLUCOSE_PAP = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.HDL_CHOLESTEROL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.HDL_CHOLESTEROL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.LDL_CHOLESTEROL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.LDL_CHOLESTEROL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.LDH_P_SL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.LDH_P_SL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.MAGNESIUM))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.MAGNESIUM = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ALP_DEA_SL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ALP_DEA_SL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.PHOSPHORUS_UV))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.PHOSPHORUS_UV = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.TOTAL_PROTEIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.TOTAL_PROTEIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.TRIGLYCERIDES))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.TRIGLYCERIDES = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.UREA_UV_SL))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.UREA_UV_SL = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.IRON))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.IRON = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.IRON_TIBC))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.IRON_TIBC = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CHOLINESTERASE))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CHOLINESTERASE = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.LIPASE))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.LIPASE = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.MULTICALIBRATOR))
                    {
                        // Calibrator and control serum codes are stored the same way as patient
                        // tests.
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.MULTICALIBRATOR = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.NORMAL_CONTROL_SERUM))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.NORMAL_CONTROL_SERUM = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.PATHOLOGICAL_CONTROL_SERUM))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.PATHOLOGICAL_CONTROL_SERUM = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.TRANSFERRIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.TRANSFERRIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CRP))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CRP = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ALBUMIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ALBUMIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.COMPLEMENT_C3))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.COMPLEMENT_C3 = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.COMPLEMENT_C4))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.COMPLEMENT_C4 = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.CERULOPLASMIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.CERULOPLASMIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.HAPTOGLOBIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.HAPTOGLOBIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.PREALBUMIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.PREALBUMIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.APOLIPO_PROTEIN_A1))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.APOLIPO_PROTEIN_A1 = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.APOLIPO_PROTEIN_B))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.APOLIPO_PROTEIN_B = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.PHEUMATOID_FACTOR))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.PHEUMATOID_FACTOR = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.LgA_KIT))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.LgA_KIT = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.LgG_KIT))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.LgG_KIT = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.LgM_KIT))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.LgM_KIT = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.KAPPA_LIGHT_CHAIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.KAPPA_LIGHT_CHAIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.LAMBDA_LIGHT_CHAIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.LAMBDA_LIGHT_CHAIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.MICRALBUMIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.MICRALBUMIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ALFA_1_ACID_GLYCOPROTEIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ALFA_1_ACID_GLYCOPROTEIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ALFA_1_ANTITRYOSIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ALFA_1_ANTITRYOSIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ALFA_2_MICRALBUMIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ALFA_2_MICRALBUMIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.FIBRINOGEN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.FIBRINOGEN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.C1_ESTERASE_INHIBITOR))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.C1_ESTERASE_INHIBITOR = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ANTITHROMBIN_III))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ANTITHROMBIN_III = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.FERRITIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.FERRITIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.LIPOPROTEIN_A))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.LIPOPROTEIN_A = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.BETA_2_MICROALBUMIN))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.BETA_2_MICROALBUMIN = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.ANTI_STREPTOLYSIN_O))
                    {
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.ANTI_STREPTOLYSIN_O = RoundValue(rateDeviceValue, 1);
                    }
                    if (rateResultCode == nameof(analyzerDriver_Biochemical_Miura200_ResultItem.HBA1C))
                    {
                        // The tests are independent ifs rather than else-ifs; since one code
                        // equals one property name at most, at most one field is set per R.
                        needResultSend = true;
                        analyzerDriver_Biochemical_Miura200_ResultItem.HBA1C = RoundValue(rateDeviceValue, 1);
                    }

                    // Добавление результата в список, если он новый и если для него есть какие-либо результаты
                    if (needResultCreation && needResultSend)
                    {
                        // A new object is kept only when this R set a mapped field; otherwise it
                        // is dropped and the next R for the same barcode starts again with a fresh
                        // object. PATIENT is '-' because the walk skips P records.
                        analyzerDriver_Biochemical_Miura200_ResultItem.PATIENT = "-";
                        resultsList.Add(barcode ?? "", analyzerDriver_Biochemical_Miura200_ResultItem);
                    }
                }

                // Отправка найденных в сообщении результатов
                foreach (var resultItem in resultsList)
                {
                    // Invoke needs no null check because the constructor subscribed a handler. A
                    // handler that throws lands in the catch, and objects not yet raised are not
                    // sent.
                    OnResultReceived.Invoke(resultItem.Value);
                }
                // The caller in ReadCycle does not look at this result.
                return true;
            }
            catch (Exception exception)
            {
                // The log keeps the exception text together with the full message text.
                errorMessage = $"Ошибка при распознавании результатов:{(char)CR}{(char)LF}{exception.Message}{(char)CR}{(char)LF}{(char)CR}{(char)LF}Сообщение от Miura:{(char)CR}{(char)LF}{_MessageFromMiura}";
                errorMessageBytes = System.Text.Encoding.UTF8.GetBytes(errorMessage);
                Logger.SaveFile(moduleName, "ParseResults_Error_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff") + ".txt", ref errorMessageBytes);
                // Results already raised before the failure stay raised.
                return false;
            }
        }

        /// <summary>
        /// Rounds a numeric text to a given number of decimals and prints it with a dot. Three
        /// parses are tried in turn under the current culture: the text as given, with dots turned
        /// into commas, and with commas turned into dots; the first success wins. Text that none of
        /// them reads, such as '&lt;0.5', comes back unchanged. Example: '12.37' with 1 decimal
        /// becomes 12.4 and is printed '12.4'.
        /// </summary>
        private string RoundValue(string _Value, int _DecimalPlaces)
        {
            // Null or empty input comes back as it is.
            if (string.IsNullOrEmpty(_Value))
            {
                return _Value;
            }

            bool parsed = false;
            double valueTempDouble = 0;
            // The first try succeeds when the text already uses the current culture's separators.
            if (!parsed && double.TryParse(_Value, out valueTempDouble))
            {
                parsed = true;
            }
            // The second try covers a dot-decimal text under a culture whose decimal separator is
            // a comma.
            if (!parsed && double.TryParse(_Value.Replace(".", ","), out valueTempDouble))
            {
                parsed = true;
            }
            // The third try covers a comma-decimal text under a culture whose decimal separator is
            // a dot.
            if (!parsed && double.TryParse(_Value.Replace(",", "."), out valueTempDouble))
            {
                parsed = true;
            }
            // Unparsable text is passed on untouched, so flags or qualifiers from the device
            // survive.
            if (!parsed) { return _Value; }

            // Math.Round with no mode given rounds exact halves to the even digit.
            valueTempDouble = Math.Round(valueTempDouble, _DecimalPlaces);
            // The current culture may print a comma, which is replaced by a dot.
            return valueTempDouble.ToString().Replace(",", ".");
        }
        #endregion
    }
}
