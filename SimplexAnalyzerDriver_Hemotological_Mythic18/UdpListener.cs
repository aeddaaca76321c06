/*
 * Receives analyzer output over UDP on the port from the options and turns it into result objects.
 * Start binds a socket and spawns a background thread that polls for data, glues datagrams that
 * arrive close together, cuts the text at each "MYTHIC" header and hands every piece to
 * ParseMessage, which raises OnResultReceived; failures are reported through OnException rather
 * than thrown. The isRunning flag and the udpClient field are shared between the caller's thread
 * and the receiver thread: Stop clears both, and the loop exits when it sees either one cleared.
 * SetOptions must come before Start, which refuses to run without options.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SimplexAnalyzerDriver_Hemotological_Mythic18
{
    /// <summary>
    /// Координатор обработки подключения
    /// </summary>
    class UdpListener
    {
        //Приемник
        UdpClient? udpClient;

        //Поток приема сообщений
        Thread? threadReceiveMessages;

        string moduleName = string.Empty;
        AnalyzerDriver_Hemotological_Mythic18_Options? options = null;
        /// <summary>
        /// Set by Start before the socket is bound and cleared by Stop or a failed Start; the
        /// receiver loop checks it on each pass and returns once it is false.
        /// </summary>
        bool isRunning = false;

        /// <summary>
        /// Делегат события получения результата
        /// </summary>
        /// <param name="_Results"></param>
        public delegate void OnResultReceivedDelegate(AnalyzerDriver_Hemotological_Mythic18_Results _Results);
        /// <summary>
        /// Событие получения результата
        /// </summary>
        public event OnResultReceivedDelegate? OnResultReceived;

        /// <summary>
        /// Делегат ошибки подключения
        /// </summary>
        /// <param name="_Exception"></param>
        public delegate void OnExceptionDelegate(Exception _Exception);
        /// <summary>
        /// Событие ошибки подключения
        /// </summary>
        public event OnExceptionDelegate? OnException;

        /// <summary>
        /// Requested size, in bytes, of the socket's receive buffer, applied in Start.
        /// </summary>
        const int BufferSize = 10000;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="_Options">Настройки для подключения</param>
        /// <param name="_ModuleName">Имя драйвера</param>
        public UdpListener(AnalyzerDriver_Hemotological_Mythic18_Options _Options, string _ModuleName)
        {
            moduleName = _ModuleName;

            // Subscribing the empty handlers below gives each event at least one subscriber, even
            // before the driver attaches its own.
            OnResultReceived += UdpListener_OnResultReceived;
            OnException += UdpListener_OnException;
        }

        private void UdpListener_OnResultReceived(AnalyzerDriver_Hemotological_Mythic18_Results _Results)
        {
        }

        private void UdpListener_OnException(Exception _Exception)
        {
        }

        /// <summary>
        /// Установить настройки
        /// </summary>
        /// <param name="_Options"></param>
        public void SetOptions(AnalyzerDriver_Hemotological_Mythic18_Options _Options)
        {
            // While listening, a change is applied by a full restart so a new port takes effect,
            // and this path blocks for the pause inside Stop; when idle, the options are only
            // stored for the next Start.
            if (isRunning)
            {
                Stop();
                options = _Options;
                Start();
            }
            else
                options = _Options;
        }

        /// <summary>
        /// Запуск прослушивания
        /// </summary>
        public bool Start()
        {
            try
            {
                if (options == null) throw new Exception("Не заданы настройки модуля");

                // The flag is raised before the socket exists, so the catch below lowers it again
                // when binding or thread start fails, for example when the port is already in use;
                // the failure then goes to OnException and Start returns false.
                isRunning = true;

                IPEndPoint localEP = new IPEndPoint(IPAddress.Any, options.Port);

                udpClient = new UdpClient();
                udpClient.ExclusiveAddressUse = false;
                // This sets the socket's buffer, not the size of one read: each Receive returns
                // one whole datagram.
                udpClient.Client.ReceiveBufferSize = BufferSize;
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
                // Binding to IPAddress.Any accepts datagrams on the configured port from every
                // local interface.
                udpClient.Client.Bind(localEP);

                threadReceiveMessages = new Thread(ThreadReceiveMessages);
                // A background thread does not keep the process alive, so the receiver ends with
                // the application even if Stop is never called.
                threadReceiveMessages.IsBackground = true;
                threadReceiveMessages.Start();

                return true;
            }
            catch (Exception _exc)
            {
                isRunning = false;
                OnException?.Invoke(_exc);
                return false;
            }
        }

        /// <summary>
        /// Остановка прослушивания
        /// </summary>
        public bool Stop()
        {
            // Lowering the flag first lets the receiver loop return on its next pass instead of
            // reading again.
            isRunning = false;

            if (udpClient != null)
            {
                udpClient.Close();
                udpClient = null;
            }

            if (threadReceiveMessages != null)
            {
                try
                {
                    // Interrupt wakes the receiver from Thread.Sleep with a
                    // ThreadInterruptedException; that exception is caught inside the loop and
                    // passed to OnException, after which the loop sees isRunning is false and
                    // returns.
                    threadReceiveMessages.Interrupt();
                }
                catch (ThreadInterruptedException) { }
                threadReceiveMessages = null;
            }

            // Stop blocks the calling thread for 5000 ms on every call, even when nothing was
            // running, and SetOptions inherits this delay on a restart.
            System.Threading.Thread.Sleep(5000);
            return true;
        }

        /// <summary>
        /// Поток приема сообщений
        /// </summary>
        void ThreadReceiveMessages()
        {
            // Receive fills this by reference with the address of whichever host sent the
            // datagram, so packets are accepted from any sender.
            IPEndPoint? senderEP = null;

            try
            {
                //Цикл приема сообщений
                while (true)
                {
                    //Если не идет прослушивание, то отключаемся
                    if (!isRunning) return;

                    //Ожидаем получения кусочка сообщения
                    Byte[] receiveBytes = new byte[0];
                    String returnData = "";

                    try
                    {
                        // Stop may null the shared client between passes; returning here ends the
                        // thread, and the finally block then has nothing left to close.
                        if (udpClient == null) return;

                        // Polling Available every 100 ms keeps the thread out of a blocking
                        // Receive while idle, so Stop can end it through the flag and Interrupt.
                        if (udpClient.Available == 0)
                        {
                            Thread.Sleep(100);
                            continue;
                        }

                        Byte[] buffer = new byte[0];

                        // Datagrams are read and appended until none is waiting after a 100 ms
                        // pause, so a report split over several datagrams becomes one buffer; for
                        // example datagrams of 600 and 400 bytes arriving within that pause give
                        // one 1000-byte buffer, while a longer gap starts a new buffer on the next
                        // pass.
                        do
                        {
                            //Ожидаем получения кусочка сообщения
                            receiveBytes = udpClient.Receive(ref senderEP);

                            //Склеиваем буфер с кусочком
                            Byte[] newBuffer = new byte[(buffer == null ? 0 : buffer.Length) + receiveBytes.Length];
                            Array.Copy(buffer, 0, newBuffer, 0, buffer.Length);
                            Array.Copy(receiveBytes, 0, newBuffer, buffer.Length, receiveBytes.Length);
                            buffer = newBuffer;

                            Thread.Sleep(100);
                        } while (udpClient.Available != 0);


                        // Decoding happens only after all joined datagrams are in the buffer, so
                        // text split between datagrams is read as one string.
                        returnData = Encoding.UTF8.GetString(buffer);
                        if (returnData == null) returnData = "";

                        //в зависимости от файла результат у анализаторов может приходить в одном или нескольких сообщениях
                        //они различаются заголовком MYTHICхх, где вместо х цифры 
                        //формируем список подстрок с результатами
                        List<string> items = new List<string>();

                        // Each result starts at a "MYTHIC" header and runs to the next header or
                        // the end of the text; text before the first header is dropped, and with
                        // no header nothing is parsed. Example: "xxMYTHIC A;...MYTHIC B;..."
                        // yields "MYTHIC A;..." and "MYTHIC B;...".
                        int itemStart = returnData.IndexOf("MYTHIC");
                        int itemEnd = -1;
                        // The search for the next header starts one character past the current
                        // one, so it cannot find the same header again; when the start lies in the
                        // last two characters no search is made and the rest of the text becomes
                        // the final item.
                        if (itemStart != -1 && returnData.Length-2 > itemStart) itemEnd = returnData.IndexOf("MYTHIC", itemStart + 1);
                        while (itemStart != -1)
                        {
                            if (itemEnd == -1)
                            {
                                items.Add(returnData.Substring(itemStart));
                                break;
                            }

                            // Each cut takes the text up to, but not including, the next header,
                            // whose position becomes the start of the following item.
                            items.Add(returnData.Substring(itemStart, itemEnd - itemStart));
                            itemStart = itemEnd;
                            if (itemStart != -1 && returnData.Length - 2 > itemStart) itemEnd = returnData.IndexOf("MYTHIC", itemStart + 1);
                            else itemEnd = -1;
                        }


                        //Парсим все результаты
                        foreach (var item in items)
                            ParseMessage(item);
                    }
                    catch (Exception _exc)
                    {
                        // A failure while reading, splitting or parsing ends only this pass: it is
                        // reported with the stack trace and the received text in Base64, and the
                        // loop continues. The original message stays inside the new text, so a
                        // handler can still match on it. Items after a failing one in the same
                        // buffer are not parsed.
                        OnException?.Invoke(new Exception($"Ошибка при получении данных: {_exc.Message}\r\n\r\n{_exc.StackTrace}\r\n\r\ndata = {Convert.ToBase64String(Encoding.UTF8.GetBytes(returnData))}"));
                    }
                }
            }
            finally
            {
                // Closing here covers every exit from the loop; Stop may already have closed and
                // cleared the client.
                if (udpClient != null)
                    udpClient.Close();

                udpClient = null;
            }
        }

        /// <summary>
        /// Парсинг сообщения
        /// </summary>
        /// <param name="_Message">сообщение</param>
        void ParseMessage(string _Message)
        {
            // Both line endings become '\r' before splitting, so CR, LF and CRLF all separate
            // lines; CRLF leaves empty lines, which match no code and are ignored. Each line is a
            // ';'-separated record whose first field is the code and whose second field is the
            // value.
            var lines = _Message.Replace("\n", "\r").Split('\r');
            // One results object is built per item and raised once at the end, even if no value
            // line was recognised; fields the item does not mention stay null, and DATETIME stays
            // DateTime.MinValue without a DATE line.
            var results = new AnalyzerDriver_Hemotological_Mythic18_Results();
            foreach (var line in lines)
            {
                var parts = line.Split(';');
                if (parts.Length == 0) continue;

                // Codes are compared exactly and case-sensitively, and a code not listed below is
                // skipped. The device's "RDW-SD" is stored in RDW_SD, and numeric values lose
                // their spaces through StringWithoutSpaces while SID, PID, ID, TYPE, OPERATOR and
                // COMMENT are kept as sent.
                string code = parts[0];

                // Early returns in this chain drop the whole item without raising
                // OnResultReceived: a header line whose third field is not "RESULT", or a MODE
                // line other than "NORMAL". DATE sets the date at midnight and TIME adds the time
                // of day, so TIME must follow DATE: TIME;14:05:30 adds 14 h 5 min 30 s, but a
                // later DATE line would overwrite it. A date or time in another format makes
                // ParseExact throw, which aborts the item and is reported by the receiver loop.
                if (code.Contains("MYTHIC"))
                {
                    //пропускаем неверную структуру
                    if (parts.Length < 3 || parts[2] != "RESULT") return;
                }
                else if (code == "DATE")
                {
                    //пропускаем неверный формат даты
                    results.DATETIME = DateTime.ParseExact(parts[1],
                                                           "dd/MM/yyyy",
                                                           System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (code == "TIME")
                {
                    //пропускаем неверный формат даты
                    results.DATETIME += TimeSpan.ParseExact(parts[1],
                                                           "hh\\:mm\\:ss",
                                                           System.Globalization.CultureInfo.InvariantCulture);
                }
                else if (code == "MODE")
                {
                    //режим должен быть NORMAL
                    if (parts[1] != "NORMAL") return;
                }
                else if (code == "UNIT")
                {
                    //дальше идет результат по следующей пробе, но это нам нет смысла сохранять, тк мы работаем с кусками
                }
                else if (code == "SEQ") results.SEQ = StringWithoutSpaces(parts[1]);
                else if (code == "SID") results.SID = parts[1];
                else if (code == "PID") results.PID = parts[1];
                else if (code == "ID") results.ID = parts[1];
                else if (code == "TYPE") results.TYPE = parts[1];
                else if (code == "TEST")
                {
                    //просто проверка типа измерения, плюем, т.к. измерение всегда CBC
                }
                else if (code == "OPERATOR") results.OPERATOR = parts[1];
                else if (code == "WBC") results.WBC = StringWithoutSpaces(parts[1]);
                else if (code == "RBC") results.RBC = StringWithoutSpaces(parts[1]);
                else if (code == "HGB") results.HGB = StringWithoutSpaces(parts[1]);
                else if (code == "HCT") results.HCT = StringWithoutSpaces(parts[1]);
                else if (code == "MCV") results.MCV = StringWithoutSpaces(parts[1]);
                else if (code == "MCH") results.MCH = StringWithoutSpaces(parts[1]);
                else if (code == "MCHC") results.MCHC = StringWithoutSpaces(parts[1]);
                else if (code == "RDW") results.RDW = StringWithoutSpaces(parts[1]);
                else if (code == "PLT") results.PLT = StringWithoutSpaces(parts[1]);
                else if (code == "MPV") results.MPV = StringWithoutSpaces(parts[1]);
                else if (code == "PDW") results.PDW = StringWithoutSpaces(parts[1]);
                else if (code == "PCT") results.PCT = StringWithoutSpaces(parts[1]);
                else if (code == "LYM%") results.LYM_proc = StringWithoutSpaces(parts[1]);
                else if (code == "MON%") results.MON_proc = StringWithoutSpaces(parts[1]);
                else if (code == "GRA%") results.GRA_proc = StringWithoutSpaces(parts[1]);
                else if (code == "LYM") results.LYM = StringWithoutSpaces(parts[1]);
                else if (code == "MON") results.MON = StringWithoutSpaces(parts[1]);
                else if (code == "GRA") results.GRA = StringWithoutSpaces(parts[1]);
                else if (code == "RDW-SD") results.RDW_SD = StringWithoutSpaces(parts[1]);
                else if (code == "WBC CURVE" || code == "WBC THRESHOLDS"
                      || code == "RBC CURVE" || code == "RBC THRESHOLDS"
                      || code == "PLT CURVE" || code == "PLT THRESHOLDS"
                      || code == "ALARMS"
                      || code == "INTERPRETIVE_WBC" || code == "INTERPRETIVE_RBC" || code == "INTERPRETIVE_PLT")
                {
                    //продолжаем, т.к. эти параметров нет в настройках драйвера
                    continue;
                }
                else if (code == "COMMENT") results.COMMENT = parts[1];
                else if (code == "END_RESULT") continue;
            }


            //Уведомление о получении результата
            OnResultReceived?.Invoke(results);
            return;
        }

        /// <summary>
        /// Убирает пробелы
        /// </summary>
        /// <param name="_String"></param>
        /// <returns></returns>
        string StringWithoutSpaces(string _String)
        {
            // Null or empty input is returned unchanged; otherwise every space is removed, for
            // example "12 345" becomes "12345".
            if (string.IsNullOrEmpty(_String)) return _String;

            return _String.Replace(" ", "");
        }
    }
}
