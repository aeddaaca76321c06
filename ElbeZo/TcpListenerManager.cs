using SimplexAnalyzersCommon;

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ElbeZo
{
    // Класс работы по протоколу - TCP/IP
    class TcpListenerManager
    {
        // Слушатель входящих подключений
        private TcpListener tcpListener;

        // Поток ReadCycle
        private Thread treadReadCycle;

        // Признак запрошенной остановки
        private volatile bool stopRequested;

        // Сообщения на отправку
        private Queue<byte[]> messagesForSend = new Queue<byte[]>();

        // Mutex обращения к messagesForSend
        private Mutex messagesForSendMutex = new Mutex();

        // Опции
        private string options_IpAddress;
        /// <summary>
        /// Null means SetOptions has not been called, and Start refuses to run in that case.
        /// </summary>
        private int? options_Port;

        // Callback функция - данные получены
        public event OnMessageReceivedDelegate OnMessageReceived;

        // Callback функция - случилась ошибка
        public event OnExceptionDelegate OnException;

        // Имя модуля для журналирования
        private string moduleName = string.Empty;
        /// <summary>
        /// The settings take effect on the next Start.
        /// </summary>
        public void SetOptions(string _IpAddress, int _Port, string _ModuleName)
        {
            options_IpAddress = _IpAddress;
            options_Port = _Port;
            moduleName = _ModuleName;
        }

        // Старт
        public bool Start()
        {
            // Without an address or port, Start fails quietly with false. A malformed address
            // instead throws from IPAddress.Parse.
            if (string.IsNullOrEmpty(options_IpAddress) || options_Port == null)
                return false;

            // The flag is reset before the thread starts, so a Stop from an earlier run does not
            // end the new loop at once.
            stopRequested = false;

            IPAddress ip_address = IPAddress.Parse(this.options_IpAddress);
            tcpListener = new TcpListener(ip_address, (int)options_Port);
            // The backlog of 1 matches one analyzer connecting at a time. It is served by a single
            // thread.
            tcpListener.Start(1);

            treadReadCycle = new Thread(ReadCycle);
            treadReadCycle.Start();
            return true;
        }

        // Стоп
        public bool Stop()
        {
            // The flag is set before stopping the listener so that the blocked Accept, which then
            // throws, makes the thread exit instead of reporting an error.
            stopRequested = true;

            // Остановить лисенер
            if (tcpListener != null)
                tcpListener.Stop();

            // Остановить чтение
            if (treadReadCycle != null)
            {
                try
                {
                    // Interrupt wakes the thread if it is in Sleep or a Mutex wait. Its exception
                    // text is the one the driver filters out.
                    treadReadCycle.Interrupt();
                    // The thread has ended before Stop returns, so a Start right after it cannot
                    // reset the flag under the old thread.
                    treadReadCycle.Join();
                }
                // Если поток не запущен то Interrupt выдаст exception
                catch (Exception) { }
            }

            return true;
        }

        // Добавить сообщение на отправку
        public bool AddMessageToQueue(byte[] _Message)
        {
            try
            {
                // Waits at most 10 s; a timeout is reported through OnException and returns false.
                bool _waitAccess = messagesForSendMutex.WaitOne(10000);
                if (!_waitAccess)
                    throw new Exception("Не удалось долждаться Mutex в методе AddMessageToQueue");

                try
                {
                    messagesForSend.Enqueue(_Message);
                }
                finally
                {
                    if (_waitAccess)
                        messagesForSendMutex.ReleaseMutex();
                }

                return true;
            }
            catch (Exception e1)
            {
                // Дернуть Callback
                if (OnException != null)
                    OnException(e1);

                return false;
            }
        }

        // Цикл чтения - запущен в потоке
        private void ReadCycle()
        {
            // Reads are done in chunks of 1000 bytes, matching ReceiveBufferSize.
            byte[] readBuffer = new byte[1000];
            // ReadCycle must not run before Start has created the listener.
            if (tcpListener == null) return;

            while (!stopRequested)
            {
                // Подключиться к внешнему TCP
                TcpClient tcpClient = null;

                try
                {
                    bool _waitAccess = false;

                    // Подключиться 
                    tcpClient = tcpListener.AcceptTcpClient();
                    // Reads are only attempted after DataAvailable, so the 15 s timeout limits a
                    // Read that stalls mid-message.
                    tcpClient.ReceiveTimeout = 15000;
                    tcpClient.ReceiveBufferSize = 1000;

                    // Сбросить список сообщений на отправку
                    _waitAccess = messagesForSendMutex.WaitOne(10000);
                    if (!_waitAccess)
                        throw new Exception("Не удалось долждаться Mutex в методе ReadCycle");

                    try
                    {
                        // Messages queued for an earlier connection are dropped, so a new client
                        // never gets stale replies.
                        messagesForSend.Clear();
                    }
                    finally
                    {
                        if (_waitAccess)
                            messagesForSendMutex.ReleaseMutex();
                    }

                    NetworkStream ns = tcpClient.GetStream();

                    // Цикл опроса канала
                    bool clientIsConnected = true;
                    while (clientIsConnected && !stopRequested)
                    {
                        // Отправить сообщение
                        _waitAccess = messagesForSendMutex.WaitOne(10000);
                        if (!_waitAccess)
                            throw new Exception("Не удалось долждаться Mutex в методе ReadCycle");

                        try
                        {
                            while (messagesForSend.Count > 0)
                            {
                                byte[] _Message = messagesForSend.Dequeue();
                                // Queued replies are sent before reading, so a reply added by a
                                // callback goes out on the next pass, about 50 to 150 ms later.
                                ns.Write(_Message, 0, _Message.Length);

                                // Сохранить отправленное сообщение
                                byte[] _bytes = _Message;
                                // Each reply is logged twice, raw and as base64. Names use
                                // millisecond timestamps, so two files in the same millisecond
                                // would share a name.
                                Logger.SaveFile(moduleName, "Message_response_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref _bytes);
                                _bytes = System.Text.Encoding.UTF8.GetBytes(System.Convert.ToBase64String(_bytes));
                                Logger.SaveFile(moduleName, "Message_response_base64_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref _bytes);

                            }
                        }
                        finally
                        {
                            if (_waitAccess)
                                messagesForSendMutex.ReleaseMutex();
                        }

                        // Выбрать то что пришло
                        byte[] WrittenBuffer = new byte[0];

                        // The 50 ms pauses let the rest of a message arrive; a message whose VT
                        // has come is read on until its FS, however long the gap.
                        Thread.Sleep(50);
                        while (ns.DataAvailable || Helpers.Hl7FrameIsOpen(WrittenBuffer))
                        {
                            int bytesRead = ns.Read(readBuffer, 0, readBuffer.Length);

                            // The buffer grows by copying on each chunk. For example, 1000 and
                            // then 300 bytes read give a 1300-byte message.
                            byte[] temp = new byte[WrittenBuffer.Length + bytesRead];
                            Array.Copy(WrittenBuffer, 0, temp, 0, WrittenBuffer.Length);
                            Array.Copy(readBuffer, 0, temp, WrittenBuffer.Length, bytesRead);
                            WrittenBuffer = temp;

                            // Задержка
                            Thread.Sleep(50);
                        }

                        // The connection is probed only when nothing was read, since data arriving
                        // already shows the link is open.
                        bool connectionIsRestored = true;
                        if (WrittenBuffer.Length == 0)
                            connectionIsRestored = ClientIsConnected(tcpClient);

                        if (connectionIsRestored == false)
                            clientIsConnected = false;

                        // Если нет сообщений то задержка и на круги своя
                        else if (WrittenBuffer.Length == 0)
                        {
                            // Idle polling pauses 100 ms per pass on top of the 50 ms read pause.
                            Thread.Sleep(100);
                        }
                        // Есть сообщения -> вызвать Callback
                        else
                        {
                            // Сохранить принятое сообщение
                            byte[] _bytes = WrittenBuffer;
                            // The request is logged before the callback runs, so the raw bytes are
                            // kept even if parsing fails.
                            Logger.SaveFile(moduleName, "Message_request_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref _bytes);
                            _bytes = System.Text.Encoding.UTF8.GetBytes(System.Convert.ToBase64String(_bytes));
                            Logger.SaveFile(moduleName, "Message_request_base64_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff") + ".txt", ref _bytes);

                            // Дернуть Callback
                            if (OnMessageReceived != null)
                                OnMessageReceived(WrittenBuffer);

                        }
                    }

                    // Закрыть соединение
                    tcpClient.Close();
                }
                catch (Exception e1)
                {
                    // Закрыть соединение
                    if (tcpClient != null)
                    {
                        // The connection is closed before anything else, so the next pass can
                        // accept a new client.
                        tcpClient.Close();
                        tcpClient = null;
                    }

                    // Остановка запрошена - завершить поток
                    if (stopRequested)
                        return;

                    // Дернуть Callback
                    if (OnException != null)
                        OnException(e1);
                }
            }
        }

        // Проверить подключение
        private bool ClientIsConnected(TcpClient _TcpClient)
        {
            // Poll on read returns true either when data is waiting or when the peer has closed,
            // so only a readable socket with nothing to read means the peer disconnected.
            bool ret = true;
            if ((_TcpClient.Client.Poll(0, SelectMode.SelectRead)) && _TcpClient.Client.Available == 0)
            {
                ret = false;
            }
            return ret;
        }

        // Делегат Callback'а OnMessageReceived
        public delegate void OnMessageReceivedDelegate(byte[] _Message);

        // Делегат Callback'а OnException
        public delegate void OnExceptionDelegate(Exception _Exception);
    }
}
