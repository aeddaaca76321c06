/*
 * Opens a serial port and runs a background thread that polls it, joins each burst of incoming
 * bytes into one array and raises OnMessageReceived with it. Start ends any earlier session before
 * opening a new one. Stop clears IsStarted, interrupts the reader and closes the port, and the
 * loop exits when it next checks IsStarted. Errors are stored in LastException, which raises
 * OnException only when the message changes.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace SimplexAnalyzerDriver_Urina_URiSCAN_PRO
{
    public class ComPortListener
    {
        #region Fields

        private bool isStarted;
        
        private SerialPort serialPort;

        private Thread treadReadCycle;

        #endregion

        #region Properties 

        public bool IsStarted { get => isStarted; 

            private set { isStarted = value; }
        }
        #endregion

        #region Events

        public delegate void OnExceptionDelegate(Exception _Exception);
        public event OnExceptionDelegate OnException;

        public delegate void OnMessageReceivedDelegate(byte[] _Message);
        public event OnMessageReceivedDelegate OnMessageReceived;

        #endregion Events

        #region Constructor

        /// <summary>
        /// Subscribing empty handlers keeps both events non-null when raised, even with no outside
        /// subscriber.
        /// </summary>
        public ComPortListener(string _ModuleName)
        {
            moduleName = _ModuleName;
            OnException += ComPortListener_OnException;
            OnMessageReceived += ComPortListener_OnMessageReceived;
        }

        #endregion

        #region Methods

        #region Interop Methods
        private void ComPortListener_OnMessageReceived(byte[] _Message)
        {
            
        }
        private void ComPortListener_OnException(Exception _Exception)
        {
            
        }

        #endregion Interop Methods

        #region Private Methods

        private string moduleName = string.Empty;

        private Exception lastException = new Exception("Неизвестная ошибка");
        public Exception LastException
        {
            get => lastException;
            set
            {
                // A repeated message does not raise OnException again, so an error that recurs on
                // every poll is reported once; the stored exception is still replaced.
                if (lastException == null || (lastException.Message != value.Message))
                { OnException(value); }
                lastException = value;
            }

        }

        #endregion Private Methods

        #region Public Methods

        public bool Start(string _PortName, int _BaudRate, Parity _Parity,
        int _DataBits, StopBits _StopBits)
        {
            try
            {
                // Restarting includes Stop's five-second pause.
                if (IsStarted) { Stop(); }
                // Set before the thread starts, so ReadCycle does not see false and exit at once.
                IsStarted = true;
                serialPort = new SerialPort(_PortName ?? "", _BaudRate, _Parity, _DataBits, _StopBits);
                // Same size as the read buffer in ReadCycle.
                serialPort.ReadBufferSize = 1000;
                serialPort.Open();

                treadReadCycle = new Thread(ReadCycle);
                treadReadCycle.Start();
                return true;
            }
            catch (Exception e)
            {
                IsStarted = false;
                LastException = new Exception("Ошибка открытия COM порта: " + e.Message);
                return false;
            }
        }
        public void Stop()
        {
            IsStarted = false;
            try
            {
                // If the reader is sleeping, the interrupt wakes it through its catch, and it then
                // exits because IsStarted is already false.
                if (treadReadCycle != null) { try { treadReadCycle.Interrupt(); } catch (ThreadInterruptedException) { } }
                if (serialPort != null && serialPort.IsOpen){serialPort.Close();}
            }
            catch (Exception)
            {                
            }
            // Stop blocks its caller for five seconds, even when nothing was running.
            Thread.Sleep(5000);
        }

        private void ReadCycle()
        {
            byte[] buffer = new byte[1000];
            if(serialPort == null) { return; }
            while (true)
            {
                if (!IsStarted) { break; }
                try
                {

                    // Idle polling checks for data every 500 ms.
                    while (serialPort.BytesToRead == 0)
                    { Thread.Sleep(500); }
                    byte[] message = new byte[0];
                    // After each read the loop waits 300 ms, so a message ends once nothing is
                    // waiting after that pause. For example, 1500 waiting bytes are read as 1000
                    // then 500 and merged into one 1500-byte array.
                    while (serialPort.BytesToRead > 0)
                    {
                        int num = Math.Min(serialPort.BytesToRead, buffer.Length);
                        num = serialPort.Read(buffer, 0, num);
                        byte[] merged = new byte[message.Length + num];
                        Array.Copy(message, 0, merged, 0, message.Length);
                        Array.Copy(buffer, 0, merged, message.Length, num);
                        message = merged;
                        Thread.Sleep(300);
                    }
                    OnMessageReceived(message);
                }
                catch (Exception e)
                {
                    // Errors caused by Stop closing the port are not reported.
                    if(IsStarted) { LastException = new Exception("Ошибка чтения COM порта: " + e.Message); }
                    // A lasting port error is retried at the pace of the idle poll
                    try { Thread.Sleep(500); } catch (ThreadInterruptedException) { }
                }
            }
        }

        #endregion Public Methods

        #endregion Methods
    }
}
